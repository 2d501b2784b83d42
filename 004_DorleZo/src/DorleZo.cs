/*
 * Checks the application's license through the licensing handler and reacts to the result. The
 * constructor builds the display name and the license folder path, and it prepares a five-minute
 * timer without starting it. CheckLicense is the single entry point: it validates the two license
 * files, raises LicenseStatusChanged only when the status changes, and shows a modal activation
 * dialog for every status other than VALID. Several of those dialogs accept a dropped zip file.
 * MsgBox_Drop installs the archive's license files and calls CheckLicense again, and each
 * CheckLicense call restarts the timer so the check repeats.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Controls;
using System.Reflection;
using Rhino.Licensing;

namespace DorleZo
{
    /// <summary>
    /// Outcome of a license check; the check returns it and the LicenseStatus property exposes it.
    /// </summary>
    public enum LicenseStatus
    {
        UNDEFINED,
        VALID,
        INVALID,
        NOT_ACTIVATED,
        UNAUTHORISED,
        EXPIRED,
        MULTIPLE_LICENSE,
    }

    /// <summary>
    /// Holds the licensing state for one application ID; it shows dialogs, so it must be created
    /// and used on a WPF UI thread.
    /// </summary>
    public class DorleZoClass
    {
        internal string ApplicationVersion;
        private string AppID;
        private LicenseStatus _licenseStatus;
        private DispatcherTimer licensingTimer;
        /// <summary>
        /// The last dialog shown; CheckLicense reads its DialogResult and MsgBox_Drop closes it by
        /// setting DialogResult.
        /// </summary>
        private SoltedexActivationKeyDialog licensingMsgBox;
        /// <summary>
        /// Folder under the user's Documents that holds publicKey.xml and license.lic for this
        /// AppID.
        /// </summary>
        private string orcDocs;

        public event EventHandler<LicenseStatus> LicenseStatusChanged;

        protected virtual void OnLicenseStatusChanged(LicenseStatus e)
        {
            LicenseStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Validator from Rhino.Licensing, copied from the handler after each check; VALID handling
        /// reads its attributes, owner, type and expiry date.
        /// </summary>
        public Rhino.Licensing.LicenseValidator LicenseInfo { get; private set; }

        public LicenseStatus LicenseStatus
        {
            get { return _licenseStatus; }
            // Subscribers are notified only on a real change, so repeated checks with the same
            // result raise no event.
            private set
            {
                if (_licenseStatus == value) return;
                _licenseStatus = value;
                OnLicenseStatusChanged(value);
            }
        }
        public string SoftwareName { get; private set; }
        public string SoftwareVersion { get; private set; }
        public string SoftwarePackage { get; private set; }
        public Dictionary<string, bool> SoftwareFeatures { get; private set; }
        /// <summary>
        /// Recomputed on every read from AppID by the handler; CheckLicense copies it to the
        /// clipboard for expired and unactivated licenses.
        /// </summary>
        public string UID { get { return LicenseHandler.GenerateUID(AppID); } }

 

        /// <summary>
        /// Does not check the license or start the timer; the caller must call CheckLicense once to
        /// begin the cycle.
        /// </summary>
        public DorleZoClass(Assembly assembly, string appId)
        {
            
            AppID = appId;
            orcDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Soltedex\\Soltedex " + AppID + "\\License";
            licensingTimer = new DispatcherTimer();
            licensingTimer.Interval = new TimeSpan(0, 5, 0);
            licensingTimer.Tick += LicensingTimer_Tick;

            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fv.ProductVersion;


            // Only the text before the first 'v' is kept, so "Toolv2" with product version 1.2.0
            // gives "Tool v1.2.0", or "Tool b1.2.0" in a debug build.
            var name = AppID.Split('v');
            if (IsDebug())
            {
                ApplicationVersion = name[0] + " b" + version;
            } else
            {
                ApplicationVersion = name[0] + " v" + version;
            }

            
        }

        /// <summary>
        /// Passes the timer as sender, so a valid license re-checked here shows no success message.
        /// </summary>
        private void LicensingTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("Checking license status");
            CheckLicense(licensingTimer);

        }

        /// <summary>
        /// Inspects this library's own assembly, not the one given to the constructor; it is a
        /// debug build when JIT optimisation is off and tracking is on.
        /// </summary>
        private static bool IsDebug()
        {
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(DebuggableAttribute), false);
            if (customAttributes != null && customAttributes.Length == 1)
            {
                var att = customAttributes[0] as DebuggableAttribute;
                return att.IsJITOptimizerDisabled && att.IsJITTrackingEnabled;
            }

            return false;
        }

        /// <summary>
        /// The sender decides whether a VALID result is announced: only a Window sender gets the
        /// success message.
        /// </summary>
        public void CheckLicense(object sender)
        {
            LicenseStatus licensestatus = LicenseHandler.ValidateLicense(AppID, orcDocs + "\\publicKey.xml",orcDocs + "\\license.lic");
            // The timer stays stopped while a modal dialog is open, so a tick cannot stack another
            // check on top of it.
            licensingTimer.Stop();

            LicenseInfo = LicenseHandler.LicenseInfo;

            
            LicenseStatus = licensestatus;

            {
                string serialString = string.Empty;
                // EXPIRED, NOT_ACTIVATED, UNDEFINED and INVALID dialogs accept a dropped license
                // archive; MULTIPLE_LICENSE and UNAUTHORISED only offer Close.
                switch (licensestatus)
                {
                    case LicenseStatus.EXPIRED:
                    {
                        serialString = UID;
                        Clipboard.SetText(serialString);
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion +" - License", "License Expired", "This application has now expired, please contact Soltedex for further licensing options. \r\n\r\nProvide this serial below when inquiring.\r\n\r\n" + @UID + "\r\n", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.AllowDropArea = true;
                        licensingMsgBox.licenseDrop.Drop += MsgBox_Drop;
                        licensingMsgBox.licenseDrop.DragEnter += MsgBox_DragEnter;
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.NOT_ACTIVATED:
                    {
                        serialString = UID;
                        Clipboard.SetText(serialString);
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion + " - License", "Unlicensed Application", "This application is not licensed, please contact Soltedex for licensing options. \r\n\r\nProvide this serial below when inquiring.\r\n\r\n" + UID + "\r\n", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.AllowDropArea = true;
                        licensingMsgBox.licenseDrop.Drop += MsgBox_Drop;
                        licensingMsgBox.licenseDrop.DragEnter += MsgBox_DragEnter;
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.MULTIPLE_LICENSE:
                    {
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion + " - License", "Multiple License", "This application does not allow multiple instances using the same license! \r\nOnly one license per copy is allowed.", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.UNAUTHORISED:
                    {
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion + " - License", "Unauthorised License", "This application is not licensed to this machine! \r\nPlease contact Soltedex for licensing options.", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.UNDEFINED:
                    {
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion +" - License", "License Error", "Please contact Soltedex for technical support.", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.AllowDropArea = true;
                        licensingMsgBox.licenseDrop.Drop += MsgBox_Drop;
                        licensingMsgBox.licenseDrop.DragEnter += MsgBox_DragEnter;
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.INVALID:
                    {
                        licensingMsgBox = new SoltedexActivationKeyDialog(ApplicationVersion +" - License", "Invalid License", "Please contact Soltedex for technical support.", SoltedexActivationKeyDialog.MessageBoxOption.Close);
                        licensingMsgBox.AllowDropArea = true;
                        licensingMsgBox.licenseDrop.Drop += MsgBox_Drop;
                        licensingMsgBox.licenseDrop.DragEnter += MsgBox_DragEnter;
                        licensingMsgBox.ShowDialog();
                    }
                    break;

                    case LicenseStatus.VALID:
                    {
                        var softwareDetails = new List<string>();

                        
                            // The Features value is a hex number turned into a bit string; the
                            // first character becomes the highest-numbered feature, so "101" maps
                            // to Feature3 true, Feature2 false, Feature1 true.
                            foreach (KeyValuePair<string, string> litem in LicenseInfo.LicenseAttributes)
                            {
                                switch (litem.Key)
                                {
                                    case "ApplicationName":
                                        SoftwareName = litem.Value;
                                        softwareDetails.Add(SoftwareName);
                                        break;

                                    case "Package":
                                        SoftwarePackage = litem.Value;
                                        softwareDetails.Add(SoftwarePackage);
                                        break;

                                    case "Features":
                                        softwareDetails.Add(litem.Value);
                                        var binary = HexToBinary(litem.Value).ToCharArray();
                                        // A new dictionary is built on each VALID check, replacing
                                        // features from an earlier license.
                                        SoftwareFeatures = new Dictionary<string, bool>();
                                        for (int i = 0; i < binary.Length; i++)
                                        {
                                            SoftwareFeatures.Add("Feature" + (binary.Length - i),
                                                binary[i] == '1');
                                        }
                                        break;

                                    case "Version":
                                        SoftwareVersion = litem.Value;
                                        softwareDetails.Add(SoftwareVersion);
                                        break;
                                }
                            }

                            // Set when MsgBox_Drop re-runs the check after installing files, so
                            // the user sees which package was activated.
                            if (sender is Window)
                            {
                                new VelraVia.MessageBox.SoltedexMessageBoxV2(ApplicationVersion + " - License", "Activation Successful", string.Join(" ", softwareDetails) + "\r\nhas been successfully licensed to " + LicenseInfo.Company + ", as a " + LicenseInfo.LicenseType +
                                                                                                                 " license.\r\nLicense expiry " + LicenseInfo.ExpirationDate.ToShortDateString(), VelraVia.MessageBox.MessageBoxOption.Close, 0.8).ShowDialog();
                            }
                    }

                    break;
                }
                // A dialog closed with a false result ends the process; a true result, set by a
                // successful drop, lets it continue.
                if (licensingMsgBox != null)
                {
                    if (licensingMsgBox.DialogResult != null && !licensingMsgBox.DialogResult.Value)
                    {
                        System.Environment.Exit(0);
                    }
                }
            }


            // Restarted after every check, including the recursive one from a drop, so the next
            // check happens five minutes later.
            licensingTimer.Start();

            Console.WriteLine("Starting license timer");

        }

        /// <summary>
        /// Parses the text as a 64-bit hex number and joins the base-2 text of each of its eight
        /// bytes in BitConverter order.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            ulong i = ulong.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
            var bytes = BitConverter.GetBytes(i);

            string bits = string.Empty;
            foreach (byte b in bytes)
            {
                bits += Convert.ToString(b, 2);
            }
            return bits;
        }

        /// <summary>
        /// Shows the copy cursor only for dragged files; other data keeps the default effect.
        /// </summary>
        private void MsgBox_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Only .zip files are handled, and only while a dialog exists; other dropped paths are
        /// only written to the console.
        /// </summary>
        private void MsgBox_Drop(object sender, System.Windows.DragEventArgs e)
        {
            var filelist = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (string filePath in filelist)
            {
                Console.WriteLine(filePath);

                if (licensingMsgBox != null)
                {
                    if (filePath.EndsWith(".zip"))
                    {
                        // Index 0 marks publicKey.xml and index 1 marks license.lic; names are
                        // matched case-insensitively against the full entry path, so the files
                        // must sit at the archive root.
                        var hasfiles = new bool[2];
                        using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                if (entry.FullName.Equals("publicKey.xml", StringComparison.OrdinalIgnoreCase))
                                {
                                    hasfiles[0] = true;
                                }

                                if (entry.FullName.Equals("license.lic", StringComparison.OrdinalIgnoreCase))
                                {
                                    hasfiles[1] = true;
                                }
                            }
                        }

                        if (hasfiles[0] && hasfiles[1])
                        {
                            // Setting the result closes the modal dialog, which lets the
                            // ShowDialog call in CheckLicense return.
                            licensingMsgBox.DialogResult = true;

                            // Existing copies are deleted first because extracting onto an
                            // existing file throws.
                            if (File.Exists(orcDocs + "\\publicKey.xml"))
                            {
                                File.Delete(orcDocs + "\\publicKey.xml");
                            }

                            if (File.Exists(orcDocs + "\\license.lic"))
                            {
                                File.Delete(orcDocs + "\\license.lic");
                            }

                            try
                            {
                                System.IO.Compression.ZipFile.ExtractToDirectory(filePath, orcDocs);
                            }
                            catch (Exception)
                            {
                                // The check below still runs after a failed extraction, so the
                                // user then sees the dialog for whatever state remains.
                                new VelraVia.MessageBox.SoltedexMessageBoxV2(ApplicationVersion + " - License", "Licensing Activation Error", "There was an error creating the license files required for the application to proceed.", VelraVia.MessageBox.MessageBoxOption.Close, 0.8).ShowDialog();
                            }

                            // The dialog is passed as sender, so a now-valid license produces the
                            // success message.
                            CheckLicense(licensingMsgBox);
                        }
                        else
                        {

                            new VelraVia.MessageBox.SoltedexMessageBoxV2(ApplicationVersion + " - License", "Cannot Find Licenses", "The archive file does not contain the required license files! \r\nPlease try check and try again.", VelraVia.MessageBox.MessageBoxOption.Close, 0.8).ShowDialog();
                        }
                    }
                }
            }
        }

    }
}
