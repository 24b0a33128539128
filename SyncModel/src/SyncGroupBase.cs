/*
 * Holds a sync group's media folder paths and per-category last-sync timestamps as bindable
 * properties, and validates the four path properties through IDataErrorInfo. A binding asks the
 * indexer for a property name, and GetValidationError keeps only names in ValidatedProperties,
 * runs ValidatePath on that path and stores the result in the error property, which raises its own
 * change notification. ValidatePath treats a blank path as an error and tries to create a missing
 * directory, so validating can create folders on disk. IsValid walks the same name list and stops
 * at the first failure.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.IO;

namespace SyncModel
{
    public abstract class SyncGroupBase:IDataErrorInfo,INotifyPropertyChanged
    {
        private string _musicPath;
        private string _photoPath;
        private string _videoPath;
        private string _syncFolderPath;

        public bool NotifyOnDelete { get; set; }
        public int shortID;
        /// <summary>
        /// Public backing field for IsPersonInfoBind; assigning it directly skips the
        /// PropertyChanged notification that the property setter raises.
        /// </summary>
        public bool _isPersonInfoBind = false;
        public bool IsPersonInfoBind
        {
            get { return this._isPersonInfoBind; }
            set
            {
                // Notifies only on an actual change, unlike the path and time setters below, which
                // raise PropertyChanged on every assignment, even when the value is the same.
                if (this._isPersonInfoBind != value)
                {
                    this._isPersonInfoBind = value;
                    this.OnPropertyChanged("IsPersonInfoBind");
                }
            }
        }

        public string MusicPath
        {
            get { return this._musicPath; }
            set
            {
                {
                    // Raises MusicPath on every set, so listeners are told even when the same path
                    // is assigned again.
                    this._musicPath = value;
                    this.OnPropertyChanged("MusicPath"); 
                }

                
            }
        }

        public string PhotoPath
        {
            get 
            {
                return this._photoPath; 
            }
            set
            {
                {
                    this._photoPath = value;
                    this.OnPropertyChanged("PhotoPath");
                }
               
            }
        }

        public string VideoPath
        {
            get { return this._videoPath; }
            set
            {
                {
                     this._videoPath = value;
                     this.OnPropertyChanged("VideoPath");
                }

                
            }
        }

        public string SyncFolderPath
        {
            get { return this._syncFolderPath; }
            set
            {
                {
                    this._syncFolderPath = value;
                    this.OnPropertyChanged("SyncFolderPath");
                }               
            }
        }

        /// <summary>
        /// Each timestamp stays at DateTime.MinValue until it is set; setters do no range or
        /// ordering check against the matching Max property.
        /// </summary>
        private DateTime _contactSyncTime;
        private DateTime _calendarSyncTime;
        private DateTime _myFavoriteSyncTime;
        private DateTime _musicSyncTime;
        private DateTime _photoSyncTime;
        private DateTime _videoSyncTime;
        private DateTime _syncFolderSyncTime;

        public DateTime ContactSyncTime 
        {
            get { return this._contactSyncTime; }
            set
            {
                {
                    this._contactSyncTime = value;
                    this.OnPropertyChanged("ContactSyncTime");
                }              
            }
        }

        public DateTime CalendarSyncTime 
        {
            get { return this._calendarSyncTime; }
            set
            {
                {
                    this._calendarSyncTime = value;
                    this.OnPropertyChanged("CalendarSyncTime");
                }             
            }
        }

        public DateTime MyFavoriteSyncTime 
        {
            get { return this._myFavoriteSyncTime; }
            set
            {
                {
                    this._myFavoriteSyncTime = value;
                    this.OnPropertyChanged("MyFavoriteSyncTime");
                }
               
            }
        }

        public DateTime MusicSyncTime 
        {
            get { return this._musicSyncTime; }
            set
            {
                {
                   this._musicSyncTime = value;
                   this.OnPropertyChanged("MusicSyncTime"); 
                }
               
            }
        }

        public DateTime PhotoSyncTime 
        {
            get { return this._photoSyncTime; }
            set
            {
                {
                     this._photoSyncTime = value;
                     this.OnPropertyChanged("PhotoSyncTime");
                }                
            }
        }

        public DateTime VideoSyncTime 
        {
            get { return this._videoSyncTime; }
            set
            {
                {
                     this._videoSyncTime = value;
                     this.OnPropertyChanged("VideoSyncTime");
                }
                
            }
        }

        public DateTime SyncFolderSyncTime
        {
            get { return this._syncFolderSyncTime; }
            set
            {
                {
                    this._syncFolderSyncTime = value;
                    this.OnPropertyChanged("SyncFolderSyncTime");
                }           
            }
        }

        /// <summary>
        /// The Max values are plain virtual auto-properties that raise no PropertyChanged, so
        /// subclasses can compute or override them.
        /// </summary>
        public virtual DateTime ContactSyncTimeMax { get; set; }

        public virtual DateTime CalendarSyncTimeMax { get; set; }

        public virtual DateTime MyFavoriteSyncTimeMax { get; set; }

        public virtual DateTime MusicSyncTimeMax { get; set; }
        public virtual DateTime PhotoSyncTimeMax { get; set; }

        public virtual DateTime VideoSyncTimeMax { get; set; }
        public virtual DateTime SyncFolderSyncTimeMax { get; set; }

        #region IDataErrorInfo Members
        /// <summary>
        /// Always null, so no object-level error is reported; errors surface only per property
        /// through the indexer.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get { return (null); }
        }

        /// <summary>
        /// Names outside ValidatedProperties, including the timestamp properties, get null, meaning
        /// no error.
        /// </summary>
        string IDataErrorInfo.this[string propertyName]
        {
            get { return (this.GetValidationError(propertyName)); }
        }

        /// <summary>
        /// This list drives both the indexer filter and IsValid; a new path property needs an entry
        /// here and a case in GetValidationError's switch, since a listed name without a case falls
        /// to default and always counts as valid.
        /// </summary>
        static readonly string[] ValidatedProperties = 
		{ 
			"MusicPath", 
			"PhotoPath", 
			"VideoPath", 
			"SyncFolderPath", 
			
		};
        #endregion

        #region Debugging Aides

        /// <summary>
        /// Warns the developer if this Entity object does not have
        /// a public property with the specified name. This 
        /// method does not exist in a Release build.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // With ThrowOnInvalidPropertyName at its default false, an unknown name is only
                // detected, and the method returns without any effect.
                string msg = "Invalid property name: " + propertyName;

                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
            }
        }

        /// <summary>
        /// Returns whether an exception is thrown when an invalid property
        /// name is passed to the VerifyPropertyName method.
        /// The default value is false.
        /// </summary>
        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }

        #endregion Debugging Aides

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raised when a property on this object is set.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged event
        /// </summary>
        /// <param name="propertyName">Property Name Changed</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local first so a handler unsubscribing between the null
            // check and the call cannot leave a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion
        /// <summary>
        /// Returns whether all of this object's validated properties
        /// are valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Reading IsValid runs full validation, so it overwrites error, raises its change
                // notifications and may create missing directories.
                bool allPropertiesAreValid = true;

                foreach (string propertyName in SyncGroupBase.ValidatedProperties)
                {
                    if (this.GetValidationError(propertyName) != null)
                    {
                        allPropertiesAreValid = false;
                        // Stops at the first failing path, so later paths are not checked and
                        // error keeps the first failure's message.
                        break;
                    }
                }

                return allPropertiesAreValid;
            }
        }

        private string _error;
        /// <summary>
        /// Holds the result of the most recent validation, whichever property it was, so each call
        /// through the indexer or IsValid replaces the previous message.
        /// </summary>
        public string error
        {
            get { return _error; }
            set
            {
                _error = value;
                OnPropertyChanged("error");
            }
        }

        private string GetValidationError(string propertyName)
        {
            if (Array.IndexOf(SyncGroupBase.ValidatedProperties, propertyName) < 0)
            {
                return null;
            }

            // Clearing first and then assigning raises the error notification twice for every
            // validated property, once with null and once with the result.
            this.error = null;

            switch (propertyName)
            {
                case "MusicPath":
                    this.error = this.ValidatePath(this.MusicPath);
                    break;

                case "PhotoPath":
                    this.error = this.ValidatePath(this.PhotoPath);
                    break;

                case "VideoPath":
                    this.error = this.ValidatePath(this.VideoPath);
                    break;

                case "SyncFolderPath":
                    this.error = this.ValidatePath(this.SyncFolderPath);
                    break;

                default:
                    break;
            }

            return this.error;
        }

        public string ValidatePath(string path)
        {
            // A path of three spaces trims to empty, so it fails here with "Null Path", just like
            // null or "".
            if (IsStringMissing(path))
            {
                return "Null Path";
            }

            // A missing folder is created rather than reported; only a failed creation counts as
            // invalid.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                    // On failure the message is the path in double quotes followed by one space,
                    // so for the path abc the result is the text "abc" in quotes and a trailing
                    // space.
                    return "\"" + path + "\" ";
                }
            }

            // Null means valid: the directory either already existed or was just created.
            return null;
        }

        private static bool IsStringMissing(string value)
        {
            // IsNullOrEmpty is evaluated first, so Trim is never called on null.
            return
                string.IsNullOrEmpty(value) ||
                value.Trim() == string.Empty;
        }
    }
}
