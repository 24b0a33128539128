/*
 * Looks up user-interface text from a per-culture XML file in a Language folder beside the
 * executing assembly. LoadLanguage picks the file, records the chosen language name in
 * CurrentLanguageStr and parses the file into one static root element. GetTranslatedStr turns an
 * enum member's name into the name of a child element of that root and returns its text. All state
 * is static, so constructing any instance, or the first lookup, loads the text for every caller.
 */
using System;
using System.Xml.Linq;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace MultiLanguage
{
    public class DataProvider
    {
        /// <summary>
        /// Each member's ToString name is the XML element name looked up, so member names,
        /// including spellings such as Cancle and GounpName, must match the XML exactly; renaming a
        /// member changes which element is read.
        /// </summary>
        public enum QueryData
        {
            Sync, LastSyncTime, SyncFolders, AccountAndNotify,
            Calendar, Contact, MyFavorites, Music, Picture, Video, Document,
            UsePassword, ChangePassword, InputExitPassword, InputNewPassword, ConfirmPassword,
            CurrentDevice, Delete, DeleteDevice, OK, Cancle,
            ServerStatus, Connecting, ConnectingFailed, NotFoundConfig, Disconnected,
            RemoveBindingAndExit, Confirm,
            NetConnected, ServerOn, ServerConnected, ServerFailed,
            ConfirmNetStatus, ConfirmServerStatus,
            ServerBusy, InputPinCodeClient, InputPinCodeServer, InputGroupAndDeviceName, GroupFull, SyncFailed,
            ConfigUncompletedClient, ConfigUncompletedServer,
            MatchCompleted, ConfirmInfo, GounpName, DeviceName, Next, Completed, SetFolder, SetPassword,
            OutlookAndFavoritesSyncFailed, OutlookFailed, OutlookAndFavoritesSync,
            InputSyncPassword, NotFoundFolder, OutlookUninstall, FileBeingUsed, SyncCon, NetLostAndCon, CancleSync,
            WinClosedIn5_1, SyncCancleByClient, SyncCancleByServer, SyncFileFailed, NetLost, TimeOut, PinCodeErr,
            GroupNameErr, NotFoundFileAndSelectServer, AddDeviceSuc, Waiting, Initialize, PinCode, GounpInfo,
            SyncFolderPath, ServerSetting, Press, InputPasswordDisplayOnClient, Match, Modify, WinClosedIn5_2,
            Previous, PreUserSetting, UserSetting, ConfirmOldPassword, DeleteGroup, Notify, PasswordError, Pass, Error,
            DeleteFail, FileOpening, 
            Syncing, ClientBusy, OtherClientSessionLost, OtherClientTimeOut, ClientTimeOut, ContactColFail, CalendarColFail,
            Retry, Processing, WaitClientConnect, PsInfo, DiscoveryTimeout, AutoStartup, PinNum, DiscoveryServer,

            ClientManagement, ClientManagementDescrip, Account, ClientFileChangedSyncInterrupted, ServerFileChangedSyncInterrupted,

            Step1, Step2, Step3, Step4, 
            WakeOnLanDescription, 
            WhatIsSmartSync, HowToPair, HowToSync, HowToWOL,
            Intro1, Intro2, Intro3, Intro4, Intro4_1, Intro4_2,
            Client, Server, 
            HowToPairServDesc1, HowToPairServDesc2, HowToPairClientDesc1, HowToPairClientDesc2, HowToPairClientDesc3, HowToPairServDesc3, HowToPairServDesc4, HowToPairServDesc5, HowToPairClientDesc4, HowToPairClientDesc5, 
            HowToSyncDesc, HowToSyncComment, HowToSyncComment1, HowToSyncComment2, HowToSyncComment3,

            InstallDescription, InstallNote, InstallServer, InstallClient, ServerAlreadyInstalled, ClientAlreadyInstalled, RemoveServerFirst, RemoveClientFirst, InvalidPath,

            None,

            NeverSynced,
            A000009_NOT_PERSONINFO_BIND, A0000011_NOT_PERSONINFO, A0000053_SOURCE_NOT_EXIST, A0000091_TempFile_Fail,
            CalendarNotFound, FileChangedForErrorSrc, ExecuteError,

            CommandContect, SyncCountOver, ClickCheckSyncPath, RemoveMyPCConfirm, Connection, ConflictTableTitle, Background_Operation, Setting
        }

        /// <summary>
        /// Evaluated once, when the type is initialized.
        /// </summary>
        static string AssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        static XElement LangXElement;

        /// <summary>
        /// True for any culture name containing "zh", which already covers zh-TW; updated only when
        /// LoadLanguage runs.
        /// </summary>
        public static bool isChinesseLanguage = false;

        public static string CurrentLanguageStr { get; private set; }

        /// <summary>
        /// Every construction reparses the file and replaces the shared root element.
        /// </summary>
        public DataProvider()
        {
            LoadLanguage();
        }

        static void LoadLanguage()
        {
            CultureInfo myCurrent = CultureInfo.CurrentCulture;
            isChinesseLanguage = myCurrent.Name.Equals("zh-TW") || myCurrent.Name.Contains("zh");
            // Example: culture fr-CA tries Language\fr-CA.xml, then Language\fr.xml, then
            // Language\en.xml; en.xml is used without checking that it exists.
            string path = AssemblyFolder + "\\Language\\";
            string currentFileName = path + myCurrent.Name + ".xml";
            CurrentLanguageStr = myCurrent.Name;
            if (!File.Exists(currentFileName))
            {
                currentFileName = path + myCurrent.TwoLetterISOLanguageName + ".xml";
                CurrentLanguageStr = myCurrent.TwoLetterISOLanguageName;
                if (!File.Exists(currentFileName))
                {
                    CurrentLanguageStr = "en";
                    currentFileName = path + "en.xml";
                }
            }
            // A failed load is swallowed, so LangXElement keeps its previous value, which is null
            // if no load has yet succeeded.
            try
            {
                LangXElement = XElement.Load(currentFileName);
            }
            catch
            {
            }
        }

        public static string GetTranslatedStr(QueryData qdata)
        {
            string translatedStr = String.Empty;
            string elementName = qdata.ToString();

            try
            {
                // Lazy load for callers that never constructed an instance; if it stays null, the
                // next line throws, the catch swallows it and the method returns an empty string.
                if (LangXElement == null)
                { LoadLanguage(); }


                // Only the first direct child with this name is read; a missing element leaves the
                // result empty.
                if (LangXElement.Element(elementName) != null &&
                    LangXElement.Element(elementName).Value != null)
                {
                    translatedStr = LangXElement.Element(elementName).Value;
                }
            }
            catch
            {
            }

            // Callers get an empty string, never null, for a missing key, a missing file or any
            // failure.
            return translatedStr;
        }
    }
}
