/*
 * Holds the user's Google account settings and loads them from an XML file under the roaming
 * application-data folder. GetSettings builds the path with GetFilePath, deserializes the file
 * through GetSerializer when it exists, and falls back to a fresh instance with defaults when the
 * file is missing or reading fails. GoogleClientIdActual derives the client id in effect from the
 * stored fields and is excluded from serialization.
 */
using System.Xml.Serialization;
using System.Windows.Forms;
using System.IO;
using System;
using ZalreTra.Api;

namespace ZalreTra.Utils
{
	[Serializable]
	public class Settings
	{

        private string _googleUser;
        private string _googleClientId;
        private string _googleCalendarUri;
        /// <summary>
        /// Defaults to true, so a new Settings, or a file without this element, uses the built-in
        /// client id.
        /// </summary>
        private bool _googleOAuthUseDefault = true;

		public Settings ()
        {
        }

		public static Settings GetSettings()
		{
            string path = GetFilePath();

            // Any failure while opening the file, building the serializer or deserializing is
            // shown in a message box and also ends in a new instance, so callers always get a
            // non-null Settings.
            try
            {
                // A missing file is not an error and falls through to a new instance with
                // defaults.
                if (File.Exists(path))
                {
                    using (Stream stream = new FileStream(path, FileMode.Open))
                    {
                        XmlSerializer serializer = GetSerializer(typeof(Settings));
                        return (Settings)serializer.Deserialize(stream);
                    }
                }
            }
            catch (Exception ex) // if have some problem with settings file, create new settings
            {
                System.Windows.Forms.MessageBox.Show(string.Format("Can't create XmlSerializer object: {0}", ex.Message) + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

			// If no settings found create a new one & return it
			return new Settings();
		}

        public string GoogleUser
        {
            get { return _googleUser; }
            set { _googleUser = value; }
        }

        public bool GoogleOAuthUseDefault
        {
            get { return _googleOAuthUseDefault; }
            set { _googleOAuthUseDefault = value; }
        }

        public string GoogleClientId
        {
            get { return _googleClientId; }
            set { _googleClientId = value; }
        }

        public string GoogleCalendarUri
        {
            get { return _googleCalendarUri; }
            set { _googleCalendarUri = value; }
        }

        [XmlIgnore]
        public string GoogleClientIdActual
        {
            // Example: with GoogleOAuthUseDefault false and GoogleClientId "  ", the blank id
            // falls back to GoogleAuthHelper.ClientId; only a false flag together with a non-blank
            // id returns the stored one.
            get { return GoogleOAuthUseDefault || string.IsNullOrWhiteSpace(GoogleClientId) ? GoogleAuthHelper.ClientId : GoogleClientId; }
        }

        public static string GetFilePath()
        {
            string localAppDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // The file sits in a fixed subfolder of the roaming application-data folder; nothing
            // here checks that the folder or file exists.
            return Path.Combine(Path.Combine(localAppDir, "AldeMex"), "settings.cfg");
        }

        private static XmlSerializer GetSerializer(Type type)
        {
            XmlSerializer ser;
            // Up to four attempts are made: failures at i = 0, 1 and 2 show a warning and retry,
            // and a failure at i = 3 is rethrown to the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    ser = new XmlSerializer(type);
                }
                catch (System.Exception ex)
                {
                    if (i == 3)
                        throw;

                    MessageBox.Show(string.Format("Can't create XmlSerializer object: {0}", ex.Message), "Warning");

                    continue;
                }

                break;
            }
            return ser;
        }
	}
}
