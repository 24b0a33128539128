/*
 * Checks that the model layer keeps its data when saved and read back, and that the settings
 * helper holds its IDs between reads. Each file-backed test works in a new folder from
 * TestFolders.Make, so no test sees another's files. Each test follows the same order: it builds a
 * model, sets its values, saves through SaveBack, SaveDeviceInfo or SaveConfig, then builds a
 * second model over the same paths and compares. A value only counts as kept if that second model
 * reads it back.
 */
using MultiLanguage;
using SyncLauncherLibrary;
using SyncModel;
using SyncModel.Client;
using SyncModel.Server;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SyncTests
{
    public class ModelTests
    {
        [Fact]
        public void TranslatedStringComesFromShippedEnglishFile()
        {
            // The expected values are English text, so these checks hold only when the lookup
            // resolves to English strings; the key spelled Cancle still yields Cancel.
            Assert.Equal("Never synced", DataProvider.GetTranslatedStr(DataProvider.QueryData.NeverSynced));
            Assert.Equal("Cancel", DataProvider.GetTranslatedStr(DataProvider.QueryData.Cancle));
        }

        [Fact]
        public void ServerGroupAndItsDeviceLoadBackFromXml()
        {
            string dir = TestFolders.Make();
            // ServerModel takes a group folder and a config folder, and the reload below uses the
            // same two paths.
            var model = new ServerModel(Path.Combine(dir, "Group"), Path.Combine(dir, "Config"));
            SyncGroup group = SyncGroup.CreateGroup("Family");
            // Every path points at a folder that exists, and MusicPath is compared after the
            // reload.
            group.MusicPath = dir;
            group.PhotoPath = dir;
            group.VideoPath = dir;
            group.SyncFolderPath = dir;
            model.AddGroup(group);
            Guid deviceID = Guid.NewGuid();
            SyncDevice device = SyncDevice.CreateDevice(deviceID, PlatformType.NotebookTouch);
            device.MachineName = "Laptop";
            device.ComputerName = "LAPTOP-1";
            group.AddDevice(device);
            // The sync password, set after the device joined, is saved by the server's exit.
            group.UsePassWord = true;
            group.PassWord = "4321";
            // The group bound to the server's contacts and calendar is still bound after a restart.
            group.IsPersonInfoBind = true;
            // Nothing is read from disk until a second ServerModel is built, so this save is the
            // only thing carrying the group, its device and its settings across.
            model.SaveBack();
            // The password is not kept in the config file as it was typed.
            Assert.NotEqual("4321", System.Xml.Linq.XDocument.Load(Path.Combine(dir, "Config", "Family.xml")).Root.Attribute("PassWord").Value);

            var loaded = new ServerModel(Path.Combine(dir, "Group"), Path.Combine(dir, "Config"));
            SyncGroup back = loaded.Groups["Family"];
            Assert.Equal(dir, back.MusicPath);
            Assert.True(back.UsePassWord);
            Assert.Equal("4321", back.PassWord);
            Assert.True(back.IsPersonInfoBind);
            // The model's PersonInfoBind holds the bound group's name, so the group's flag
            // restores the model-level binding too.
            Assert.Equal("Family", loaded.PersonInfoBind);
            // Single fails if the device was written twice or lost.
            SyncDevice backDevice = back.GetDevices().Single();
            Assert.Equal(deviceID, backDevice.DeviceGUID);
            Assert.Equal(PlatformType.NotebookTouch, backDevice.PlatformTy);
            Assert.Equal("Laptop", backDevice.MachineName);
        }

        [Fact]
        public void ClientAndItsServerLoadBackFromXml()
        {
            string dir = TestFolders.Make();
            string deviceFile = Path.Combine(dir, "Device.xml"), configFile = Path.Combine(dir, "Config.xml");
            // The client keeps two files: the device file for the server it pairs with, and the
            // config file for group, paths and switches. Each has its own save call below.
            var client = new ClientModel(deviceFile, configFile);
            client.MusicPath = dir;
            client.PhotoPath = dir;
            client.VideoPath = dir;
            client.SyncFolderPath = dir;
            client.GroupName = "Family";
            client.DeviceName = "Laptop";
            client.IsContactSync = true;
            Guid serverID = Guid.NewGuid();
            client.Server = SyncDevice.CreateDevice(serverID, PlatformType.DoNetServer);
            client.Server.MachineName = "Desk";
            client.SaveDeviceInfo();
            client.SaveConfig();

            var loaded = new ClientModel(deviceFile, configFile);
            Assert.Equal(serverID, loaded.Server.DeviceGUID);
            Assert.Equal(PlatformType.DoNetServer, loaded.Server.PlatformTy);
            Assert.Equal("Family", loaded.GroupName);
            Assert.Equal(dir, loaded.MusicPath);
            Assert.True(loaded.IsContactSync);
        }

        [Fact]
        public void UnpairedClientWithEmptyGroupNameKeepsOtherGroupsMetaData()
        {
            // Under Mono CommonDocuments is "", so the metadata root is relative to the test folder.
            string other = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "PELRAVEL", "DataSync", "MetaData", "Other");
            // This folder stands for another group's metadata, and saving with an empty group name
            // must leave it in place.
            Directory.CreateDirectory(other);
            string dir = TestFolders.Make();
            var client = new ClientModel(Path.Combine(dir, "Device.xml"), Path.Combine(dir, "Config.xml"));
            // An empty GroupName is the unpaired state, the edge case this test saves.
            client.GroupName = string.Empty;
            client.SaveBack();
            Assert.True(Directory.Exists(other));
        }

        [Fact]
        public void SettingHelperKeepsIDsAcrossReads()
        {
            // SettingHelper's values outlive the test, so the old client ID is kept and written
            // back in finally, even when an assertion fails.
            string old = SettingHelper.GetClientID();
            try
            {
                string id = Guid.NewGuid().ToString();
                SettingHelper.SetClientID(id);
                SettingHelper.SetMacAddress("AABBCCDDEEFF");
                Assert.Equal(id, SettingHelper.GetClientID());
                // Clearing empties only the client ID: GetClientID then returns string.Empty,
                // while the MAC address set above stays.
                SettingHelper.ClearClientID();
                Assert.Equal(string.Empty, SettingHelper.GetClientID());
                Assert.Equal("AABBCCDDEEFF", SettingHelper.GetMacAddress());
            }
            finally
            {
                SettingHelper.SetClientID(old);
            }
        }
    }

    static class TestFolders
    {
        /// <summary>
        /// Each call makes a new folder under temp/SyncTests named by a GUID in N format, 32 hex
        /// digits without dashes, so calls never collide.
        /// </summary>
        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SyncTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
