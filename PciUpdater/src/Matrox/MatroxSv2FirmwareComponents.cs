using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Reflection;
using Microsoft.Deployment.Compression.Cab;
using log4net;
using System.Threading;

using System.Security.Cryptography;

namespace Matrox
{
    public class MatroxSv2FirmwareComponents
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool ComponentContainsChildRecursive(FirmwareComponent parentComponent, string childComponentName)
        {
            bool rtn = false;

            if (childComponentName.Contains(parentComponent.Name))
            {
                rtn = true;
            }
            else if (parentComponent.ChildPrototypeList.Count > 0)
            {
                foreach (FirmwareComponent child in parentComponent.ChildPrototypeList)
                {
                    if (ComponentContainsChildRecursive(child, childComponentName))
                    {
                        rtn = true;
                        break;
                    }
                }
            }
            return rtn;
        }

        public static string GetModelFromList(List<string> modelList, string subSystemID)
        {
            string rtn = null;
            if (modelList.Count == 1)
            {
                rtn = modelList[0];
            }
            else
            {
                foreach (string modelEntry in modelList)
                {
                    // Format for each entry is Sub_System_ID::Model
                    string[] modelParsed = modelEntry.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                    if (modelParsed[0].ToUpper() == subSystemID.ToUpper())
                    {
                        rtn = modelParsed[1];
                        break;
                    }
                }
            }
            return rtn;
        }

        public static void GetFileInfo(string filePath, out long fileSize, out string fileMD5)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            fileSize = fileInfo.Length;

            FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] data = md5.ComputeHash(file);
            file.Close();

            fileMD5 = string.Empty;
            foreach (byte b in data)
            {
                fileMD5 += b.ToString("x2");
            }
        }

        public class UpdatePackageContents
        {
            public UpdatePackageContents()
            {
                FirmwareComponentList = new List<FirmwareComponent>();
                SupportFileList = new List<SupportFile>();
                ProductIdentifierList = new List<string>();
                OriginalProductInformation = new CustomizableInformation();
                OemProductInformation = new CustomizableInformation();
            }

            public string FileName { get; set; }
            public FileStream FileLock { get; set; }
            public string Version { get; set; }
            public PasswordSupport PasswordProtected { get; set; }
            public List<string> ProductIdentifierList { get; set; }
            public string UnbrandedProductIdentifier { get; set; }
            public int MaximumHardwareVersion { get; set; }
            public int MinimumHardwareVersion { get; set; }
            public string DevicePath { get; set; }

            public List<FirmwareComponent> FirmwareComponentList { get; set; }
            public List<FirmwareComponent> CompleteFirmwareComponentList { get; set; }
            public List<SupportFile> SupportFileList { get; set; }
            public string UpnpIdentifier 
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.UpnpIdentifier))
                    {
                        return OriginalProductInformation.UpnpIdentifier;
                    }
                    else
                    {
                        return OemProductInformation.UpnpIdentifier;
                    }
                }
            }
            public string Manufacturer 
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.Manufacturer))
                    {
                        return OriginalProductInformation.Manufacturer;
                    }
                    else
                    {
                        return OemProductInformation.Manufacturer;
                    }
                }
            }
            public string ManufacturerUrl 
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ManufacturerUrl))
                    {
                        return OriginalProductInformation.ManufacturerUrl;
                    }
                    else
                    {
                        return OemProductInformation.ManufacturerUrl;
                    }
                }
            }
            public List<string> ModelList 
            {
                get
                {
                    if (OemProductInformation.ModelList.Count > 0)
                    {
                        return OemProductInformation.ModelList;
                    }
                    else
                    {
                        return OriginalProductInformation.ModelList;
                    }
                }
            }
            public string ModelUrl 
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ModelUrl))
                    {
                        return OriginalProductInformation.ModelUrl;
                    }
                    else
                    {
                        return OemProductInformation.ModelUrl;
                    }
                }
            }

            public CustomizableInformation OriginalProductInformation { get; set; }
            public CustomizableInformation OemProductInformation { get; set; }

            public override string ToString()
            {
                return FileName;
            }
        }

        public class CustomizableInformation
        {
            public CustomizableInformation()
            {
                ModelList = new List<string>();
            }

            public string UpnpIdentifier { get; set; }
            public string Manufacturer { get; set; }
            public string ManufacturerUrl { get; set; }
            public List<string> ModelList { get; set; }
            public string ModelUrl { get; set; }
        }

        public class SupportFile
        {
            public string Name { get; set; }
            public long Size { get; set; }
            public string MD5 { get; set; }
            public FileStream FileLock { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        public class FirmwareComponent
        {
            public FirmwareComponent()
            {
                Name = string.Empty;
                Tag = string.Empty;
                VersionList = new List<string>();
                RequiredAfterList = new List<string>();
                RequiredBeforeList = new List<string>();
                ContainsList = new List<string>();
                ChildPrototypeList = new List<FirmwareComponent>();
                ChildIndex = string.Empty;
                RequiresUpdateCondition = UpdateToCondition.Equals;
                DeleteEntry = new List<string>();
            }

            public static FirmwareComponent Copy(FirmwareComponent copyFromComponent)
            {
                FirmwareComponent componentToReturn = null;

                if (copyFromComponent is PartitionInformation)
                {
                    componentToReturn = new PartitionInformation();
                }
                else if (copyFromComponent is FileSystemImageComponent ||
                         copyFromComponent is FileSystemComponent ||
                         copyFromComponent is ScriptComponent)
                {
                    if (copyFromComponent is FileSystemImageComponent)
                    {
                        componentToReturn = new FileSystemImageComponent();
                        ((FileSystemImageComponent)componentToReturn).ExtractedSize = ((FileSystemImageComponent)copyFromComponent).ExtractedSize;
                        ((FileSystemComponent)componentToReturn).FilesToPreserveList = ((FileSystemComponent)copyFromComponent).FilesToPreserveList;
                    }
                    else if (copyFromComponent is ScriptComponent)
                    {
                        componentToReturn = new ScriptComponent();
                        ((ScriptComponent)componentToReturn).Command = ((ScriptComponent)copyFromComponent).Command;
                    }
                    else
                    {
                        componentToReturn = new FileSystemComponent();
                        ((FileSystemComponent)componentToReturn).FilesToPreserveList = ((FileSystemComponent)copyFromComponent).FilesToPreserveList;
                    }

                    ((FileSystemComponent)componentToReturn).VersionCommand = ((FileSystemComponent)copyFromComponent).VersionCommand;
                    ((FileSystemComponent)componentToReturn).LegacyVersionCommand = ((FileSystemComponent)copyFromComponent).LegacyVersionCommand;
                    ((FileSystemComponent)componentToReturn).MountFolder = ((FileSystemComponent)copyFromComponent).MountFolder;
                    ((FileSystemComponent)componentToReturn).RpmInstalledFile = ((FileSystemComponent)copyFromComponent).RpmInstalledFile;

                }
                else if (copyFromComponent is NetworkAddress)
                {
                    componentToReturn = new NetworkAddress();
                    ((NetworkAddress)componentToReturn).MacAddress = ((NetworkAddress)copyFromComponent).MacAddress;
                    ((NetworkAddress)componentToReturn).CurrentAddress = ((NetworkAddress)copyFromComponent).CurrentAddress;
                }
                else if (copyFromComponent is ServiceComponent)
                {
                    componentToReturn = new ServiceComponent();
                    ((ServiceComponent)componentToReturn).ServiceName = ((ServiceComponent)copyFromComponent).ServiceName;
                }
                else
                {
                    componentToReturn = new FirmwareComponent();
                }

                componentToReturn.AppendParentName = copyFromComponent.AppendParentName;
                componentToReturn.AppendIndex = copyFromComponent.AppendIndex;
                componentToReturn.CanBePerformedLater = copyFromComponent.CanBePerformedLater;
                componentToReturn.CanDetectChildrenWhenOutdated = copyFromComponent.CanDetectChildrenWhenOutdated;
                componentToReturn.ChildIndex = copyFromComponent.ChildIndex;
                componentToReturn.ChildPrototypeList = copyFromComponent.ChildPrototypeList;
                componentToReturn.ComponentImportance = copyFromComponent.ComponentImportance;
                componentToReturn.ContainsList = copyFromComponent.ContainsList;
                componentToReturn.Group = copyFromComponent.Group;
                componentToReturn.MustUpdateWhileCurrentBoot = copyFromComponent.MustUpdateWhileCurrentBoot;
                componentToReturn.MustUpdateWhileNotCurrentBoot = copyFromComponent.MustUpdateWhileNotCurrentBoot;
                componentToReturn.Name = copyFromComponent.Name;
                componentToReturn.FriendlyName = copyFromComponent.FriendlyName;
                componentToReturn.Tag = copyFromComponent.Tag;
                componentToReturn.Path = copyFromComponent.Path;
                componentToReturn.Percentage = copyFromComponent.Percentage;
                componentToReturn.PrototypeIndexListCommand = copyFromComponent.PrototypeIndexListCommand;
                componentToReturn.RequiredAfterList = copyFromComponent.RequiredAfterList;
                componentToReturn.TargetDeviceIdentifier = copyFromComponent.TargetDeviceIdentifier;
                componentToReturn.Size = copyFromComponent.Size;
                componentToReturn.SkipValidation = copyFromComponent.SkipValidation;
                componentToReturn.UpdateFileMD5 = copyFromComponent.UpdateFileMD5;
                componentToReturn.UpdateFileName = copyFromComponent.UpdateFileName;
                foreach (string version in copyFromComponent.VersionList)
                {
                    componentToReturn.VersionList.Add(version);
                }
                componentToReturn.RequiresUpdateCondition = copyFromComponent.RequiresUpdateCondition;
                componentToReturn.Weight = copyFromComponent.Weight;
                componentToReturn.RequiredBeforeList = copyFromComponent.RequiredBeforeList;
                componentToReturn.RebootAfterUpdate = copyFromComponent.RebootAfterUpdate;
                componentToReturn.FileRequiredToGetVersion = copyFromComponent.FileRequiredToGetVersion;
                componentToReturn.RequiredBeforeIndex = copyFromComponent.RequiredBeforeIndex;
                componentToReturn.Sign = copyFromComponent.Sign;
                componentToReturn.DeleteEntry = copyFromComponent.DeleteEntry;
                return componentToReturn;
            }

            public string Name { get; set; }
            public string FriendlyName { get; set; }
            public string Tag { get; set; }
            public string TargetDeviceIdentifier { get; set; }
            public string Group { get; set; }
            public string Path { get; set; }
            public long Size { get; set; }
            public List<string> VersionList { get; set; }
            public UpdateToCondition RequiresUpdateCondition { get; set; }
            public bool UnknownVersionDetected { get; set; }
            public Importance ComponentImportance { get; set; }
            public string UpdateFileName { get; set; }
            public string UpdateFileMD5 { get; set; }
            public bool CanBePerformedLater { get; set; }
            public List<string> RequiredBeforeList { get; set; }
            public int RequiredBeforeIndex { get; set; }
            public List<string> RequiredAfterList { get; set; }
            public bool MustUpdateWhileCurrentBoot { get; set; }
            public bool MustUpdateWhileNotCurrentBoot { get; set; }
            public int Percentage { get; set; }
            public int Weight { get; set; }
            public bool SkipValidation { get; set; }
            public List<string> ContainsList { get; set; }
            public List<FirmwareComponent> ChildPrototypeList { get; set; }
            public string PrototypeIndexListCommand { get; set; }
            public bool ChildrenFound { get; set; }
            public string ChildIndex { get; set; }
            public bool CanDetectChildrenWhenOutdated { get; set; }
            public bool AppendParentName { get; set; }
            public bool AppendIndex { get; set; }
            public bool RebootAfterUpdate { get; set; }
            public bool RebootRequired { get; set; }
            public bool FileRequiredToGetVersion { get; set; }
            public bool Completed { get; set; }
            public FileStream FileLock { get; set; }
            public bool Sign { get; set; }
            public List<string> DeleteEntry { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        public class FileSystemComponent : FirmwareComponent
        {
            public FileSystemComponent()
                : base()
            {
                FilesToPreserveList = new List<string>();
            }

            public string VersionCommand { get; set; }
            public string LegacyVersionCommand { get; set; }
            public string MountFolder { get; set; }
            public List<string> FilesToPreserveList { get; set; }
            public string RpmInstalledFile { get; set; }
        }

        public class FileSystemImageComponent : FileSystemComponent
        {
            public long ExtractedSize { get; set; }
        }

        public class ScriptComponent : FileSystemComponent
        {
            public string Command { get; set; }
        }

        public class PartitionInformation : FirmwareComponent
        {
        }

        public class NetworkAddress : FirmwareComponent
        {
            public string CurrentAddress { get; set; }
            public string MacAddress { get; set; }
        }

        public class ServiceComponent : FirmwareComponent
        {
            public string ServiceName { get; set; }
        }

        public enum Importance
        {
            Required,
            Primary,
            Optional
        }

        public enum UpdateToCondition
        {
            Equals,
            DoesNotEqual,
            EqualOrGreaterVersion
        }

        public enum PasswordSupport
        {
            None,
            Default,
            Full
        }


        private static List<FirmwareComponent> validatedComponentCacheList = new List<FirmwareComponent>();
        private static ReaderWriterLockSlim validatedComponentCacheListLocker = new ReaderWriterLockSlim();

        private static List<SupportFile> validatedSupportFileCacheList = new List<SupportFile>();
        private static ReaderWriterLockSlim validatedSupportFileCacheListLocker = new ReaderWriterLockSlim();

        public bool ValidateComponents(string sourceFolder, UpdatePackageContents updatePackage, UpdateDelegate updateDelegate)
        {
            bool packageIsValid = updatePackage.FirmwareComponentList.Count > 0;

            foreach (SupportFile supportFile in updatePackage.SupportFileList)
            {
                bool found = false;
                // The same file of the same folder; a file of that name in another folder is checked anew.
                string fullPath = Path.GetFullPath(sourceFolder + supportFile.Name);
                validatedSupportFileCacheListLocker.EnterUpgradeableReadLock();
                try
                {
                    foreach (SupportFile validatedSupportFile in validatedSupportFileCacheList)
                    {
                        if (validatedSupportFile.FileLock.Name == fullPath)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        if (File.Exists(sourceFolder + supportFile.Name))
                        {
                            supportFile.FileLock = new FileStream(sourceFolder + supportFile.Name, FileMode.Open, FileAccess.Read);

                            long fileSize = 0;
                            string fileMD5 = null;
                            GetFileInfo(sourceFolder + supportFile.Name, out fileSize, out fileMD5);

                            if (supportFile.Size == fileSize)
                            {
                                if (supportFile.MD5.ToLower() == fileMD5.ToLower())
                                {
                                    validatedSupportFileCacheListLocker.EnterWriteLock();
                                    validatedSupportFileCacheList.Add(supportFile);
                                    validatedSupportFileCacheListLocker.ExitWriteLock();
                                }
                                else
                                {
                                    if (updateDelegate != null)
                                    {
                                        updateDelegate.Invoke(-1, "MD5 sum does not match for file: " + supportFile.Name + " MD5=" + fileMD5);
                                    }
                                    packageIsValid = false;
                                }
                            }
                            else
                            {
                                if (updateDelegate != null)
                                {
                                    updateDelegate.Invoke(-1, "Size does not match for file: " + supportFile.Name + " size=" + fileSize.ToString());
                                }
                                packageIsValid = false;
                            }

                        }
                        else
                        {
                            if (updateDelegate != null)
                            {
                                updateDelegate.Invoke(-1, "Cannot find file: " + supportFile.Name);
                            }
                            packageIsValid = false;
                        }
                    }
                }
                finally
                {
                    validatedSupportFileCacheListLocker.ExitUpgradeableReadLock();
                }
                if (!packageIsValid)
                {
                    break;
                }
            }

            if (packageIsValid)
            {
                foreach (FirmwareComponent component in updatePackage.FirmwareComponentList)
                {
                    if (!string.IsNullOrWhiteSpace(component.UpdateFileName) && !component.UpdateFileName.Contains("%"))
                    {
                        bool found = false;
                        string fullPath = Path.GetFullPath(sourceFolder + component.UpdateFileName);
                        validatedComponentCacheListLocker.EnterUpgradeableReadLock();
                        try
                        {
                            foreach (FirmwareComponent validatedComponent in validatedComponentCacheList)
                            {
                                if (validatedComponent.FileLock.Name == fullPath)
                                {
                                    found = true;
                                    //Component already validated
                                    break;
                                }
                            }
                            if (!found)
                            {
                                if (File.Exists(sourceFolder + component.UpdateFileName))
                                {
                                    component.FileLock = new FileStream(sourceFolder + component.UpdateFileName, FileMode.Open, FileAccess.Read);

                                    if (!string.IsNullOrWhiteSpace(component.UpdateFileMD5))
                                    {
                                        long fileSize = 0;
                                        string fileMD5 = null;
                                        GetFileInfo(sourceFolder + component.UpdateFileName, out fileSize, out fileMD5);

                                        if (component.Size == fileSize)
                                        {
                                            if (component.UpdateFileMD5.ToLower() == fileMD5.ToLower())
                                            {
                                                validatedComponentCacheListLocker.EnterWriteLock();
                                                validatedComponentCacheList.Add(component);
                                                validatedComponentCacheListLocker.ExitWriteLock();
                                            }
                                            else
                                            {
                                                if (updateDelegate != null)
                                                {
                                                    updateDelegate.Invoke(-1, "MD5 sum does not match for file: " + component.UpdateFileName + " MD5=" + fileMD5);
                                                }
                                                packageIsValid = false;
                                            }
                                        }
                                        else
                                        {
                                            if (updateDelegate != null)
                                            {
                                                updateDelegate.Invoke(-1, "Size does not match for file: " + component.UpdateFileName + " size=" + fileSize.ToString());
                                            }
                                            packageIsValid = false;
                                        }
                                    }
                                }
                                else
                                {
                                    if (updateDelegate != null)
                                    {
                                        updateDelegate.Invoke(-1, "Cannot find file: " + component.UpdateFileName);
                                    }
                                    packageIsValid = false;
                                }
                            }
                        }
                        finally
                        {
                            validatedComponentCacheListLocker.ExitUpgradeableReadLock();
                        }
                        if (!packageIsValid)
                        {
                            break;
                        }
                    }
                }
            }

            return packageIsValid;
        }

        public List<UpdatePackageContents> ReadContentsFile(string sourceFolder)
        {
            List<UpdatePackageContents> packageList = new List<UpdatePackageContents>();

            string[] filePaths = System.IO.Directory.GetFiles(sourceFolder, "*.xml");
            foreach (string filePath in filePaths)
            {
                if (!filePath.Contains("crypto.xml"))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(filePath);
                    XmlElement root = document.DocumentElement;

                    if (root.HasChildNodes)
                    {
                        UpdatePackageContents updatePackage = new UpdatePackageContents();
                        updatePackage.FileLock = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                        updatePackage.FileName = filePath.Substring(filePath.LastIndexOf(filePath.Contains(@"\") ? '\\' : '/') + 1);

                        List<FirmwareComponent> perFilePrototypes = new List<FirmwareComponent>();

                        for (int i = 0; i < root.ChildNodes.Count; ++i)
                        {
                            string elementName = root.ChildNodes[i].Name.ToUpper();
                            if (elementName == "PRODUCTIDENTIFIER")
                            {
                                updatePackage.ProductIdentifierList.Add(root.ChildNodes[i].InnerText);
                            }
                            else if (elementName == "UNBRANDEDPRODUCTIDENTIFIER")
                            {
                                updatePackage.UnbrandedProductIdentifier = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "MAXIMUMHARDWAREVERSION")
                            {
                                updatePackage.MaximumHardwareVersion = Convert.ToInt32(root.ChildNodes[i].InnerText);
                            }
                            else if (elementName == "MINIMUMHARDWAREVERSION")
                            {
                                updatePackage.MinimumHardwareVersion = Convert.ToInt32(root.ChildNodes[i].InnerText);
                            }
                            else if (elementName == "DEVICEPATH")
                            {
                                updatePackage.DevicePath = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "PASSWORD")
                            {
                                if (root.ChildNodes[i].InnerText.ToLower() == "default")
                                {
                                    updatePackage.PasswordProtected = PasswordSupport.Default;
                                }
                                else
                                {
                                    updatePackage.PasswordProtected = PasswordSupport.Full;
                                }
                            }
                            else if (elementName == "UPNPIDENTIFIER")
                            {
                                updatePackage.OriginalProductInformation.UpnpIdentifier = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "MANUFACTURER")
                            {
                                updatePackage.OriginalProductInformation.Manufacturer = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "MANUFACTURERURL")
                            {
                                updatePackage.OriginalProductInformation.ManufacturerUrl = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "MODEL")
                            {
                                updatePackage.OriginalProductInformation.ModelList.Add(root.ChildNodes[i].InnerText);
                            }
                            else if (elementName == "MODELURL")
                            {
                                updatePackage.OriginalProductInformation.ModelUrl = root.ChildNodes[i].InnerText;
                            }
                            else if (elementName == "SUPPORTFILE")
                            {
                                // get file name and md5
                                SupportFile supportFile = new SupportFile();
                                for (int j = 0; j < root.ChildNodes[i].ChildNodes.Count; ++j)
                                {
                                    string eName = root.ChildNodes[i].ChildNodes[j].Name.ToUpper();
                                    string eValue = root.ChildNodes[i].ChildNodes[j].InnerText;

                                    try
                                    {
                                        switch (eName)
                                        {
                                            case "FILE":
                                                supportFile.Name = eValue;
                                                break;
                                            case "SIZE":
                                                supportFile.Size = Convert.ToInt64(eValue);
                                                break;
                                            case "MD5":
                                                supportFile.MD5 = eValue;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("ReadContentsFile() threw an exception while reading file " + filePath + ": ", e);
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(supportFile.Name) && !string.IsNullOrWhiteSpace(supportFile.MD5))
                                {
                                    updatePackage.SupportFileList.Add(supportFile);
                                }
                            }
                            else if (root.ChildNodes[i].HasChildNodes)
                            {
                                FirmwareComponent component = null;
                                switch (elementName)
                                {
                                    case "FILESYSTEMIMAGE":
                                        component = new FileSystemImageComponent();
                                        break;
                                    case "FILESYSTEM":
                                        component = new FileSystemComponent();
                                        break;
                                    case "RUN":
                                        component = new ScriptComponent();
                                        break;
                                    case "PARTITION":
                                        component = new PartitionInformation();
                                        break;
                                    case "NETWORK":
                                        component = new NetworkAddress();
                                        component.SkipValidation = true;    // never need to download file
                                        break;
                                    case "SERVICE":
                                        component = new ServiceComponent();
                                        component.MustUpdateWhileCurrentBoot = true;    // only applies to component being updated
                                        break;
                                    default:
                                        component = new FirmwareComponent();
                                        break;
                                }

                                component.AppendIndex = true;

                                for (int j = 0; j < root.ChildNodes[i].ChildNodes.Count; ++j)
                                {
                                    string eName = root.ChildNodes[i].ChildNodes[j].Name.ToUpper();
                                    string eValue = root.ChildNodes[i].ChildNodes[j].InnerText;
                                    try
                                    {
                                        switch (eName)
                                        {
                                            case "PRIMARYCOMPONENT":
                                                component.ComponentImportance = Importance.Primary;
                                                break;
                                            case "OPTIONALCOMPONENT":
                                                component.ComponentImportance = Importance.Optional;
                                                break;
                                            case "NAME":
                                                component.Name = eValue;
                                                break;
                                            case "FRIENDLYNAME":
                                                component.FriendlyName = eValue;
                                                break;
                                            case "TARGETDEVICE":
                                                component.TargetDeviceIdentifier = eValue;
                                                break;
                                            case "GROUP":
                                                component.Group = eValue;
                                                break;
                                            case "SIZE":
                                                component.Size = Convert.ToInt64(eValue);
                                                break;
                                            case "FILE":
                                                component.UpdateFileName = eValue;
                                                if (component.UpdateFileName.EndsWith(".rpm"))
                                                {
                                                    component.MustUpdateWhileCurrentBoot = true;    // rpms required to be installed while current on the component being updated
                                                }
                                                break;
                                            case "MD5":
                                                component.UpdateFileMD5 = eValue.ToLower();
                                                break;
                                            case "VERSION":
                                                component.VersionList.Add(eValue);
                                                break;
                                            case "VERSIONREQUIRESFILE":
                                                component.FileRequiredToGetVersion = true;
                                                break;
                                            case "UPDATECONDITION":
                                                if (eValue.ToUpper() == "NOTEQUAL")
                                                {
                                                    component.RequiresUpdateCondition = UpdateToCondition.DoesNotEqual;
                                                }
                                                else if (eValue.ToUpper() == "EQUALORGREATER")
                                                {
                                                    component.RequiresUpdateCondition = UpdateToCondition.EqualOrGreaterVersion;
                                                }
                                                break;
                                            case "LATER":
                                                component.CanBePerformedLater = true;
                                                break;
                                            case "REQUIRES":
                                                component.RequiredAfterList.Add(eValue);
                                                break;
                                            case "REQUIRESBEFORE":
                                                component.RequiredBeforeList.Add(eValue);
                                                break;
                                            case "VERSIONCOMMAND":
                                                ((FileSystemComponent)component).VersionCommand = eValue;
                                                break;
                                            case "LEGACYVERSIONCOMMAND":
                                                ((FileSystemComponent)component).LegacyVersionCommand = eValue;
                                                break;
                                            case "MOUNTFOLDER":
                                                ((FileSystemComponent)component).MountFolder = eValue;
                                                break;
                                            case "RPMINSTALLEDFILE":
                                                ((FileSystemComponent)component).RpmInstalledFile = eValue;
                                                break;
                                            case "PRESERVEFILE":
                                                ((FileSystemComponent)component).FilesToPreserveList.Add(eValue);
                                                break;
                                            case "EXTRACTEDSIZE":
                                                ((FileSystemImageComponent)component).ExtractedSize = Convert.ToInt64(eValue);
                                                break;
                                            case "SERVICENAME":
                                                ((ServiceComponent)component).ServiceName = eValue;
                                                break;
                                            case "PATH":
                                                component.Path = eValue;
                                                break;
                                            case "COMMAND":
                                                ((ScriptComponent)component).Command = eValue;
                                                break;
                                            case "CURRENT":
                                                component.MustUpdateWhileCurrentBoot = true;
                                                break;
                                            case "NOTCURRENT":
                                                component.MustUpdateWhileNotCurrentBoot = true;
                                                break;
                                            case "WEIGHT":
                                                component.Weight = Convert.ToInt32(eValue);
                                                break;
                                            case "SKIPVALIDATION":
                                                component.SkipValidation = true;
                                                break;
                                            case "CONTAINS":
                                                component.ContainsList.Add(eValue);
                                                break;
                                            case "PROTOTYPE":
                                                component.PrototypeIndexListCommand = eValue;
                                                break;
                                            case "CHILD":
                                                {
                                                    foreach (FirmwareComponent child in perFilePrototypes)
                                                    {
                                                        if (child.Name == eValue)
                                                        {
                                                            component.ChildPrototypeList.Add(child);
                                                            break;
                                                        }
                                                    }
                                                    break;
                                                }
                                            case "CANDETECTCHILDRENWHENOUTDATED":
                                                component.CanDetectChildrenWhenOutdated = true;
                                                break;
                                            case "APPENDPARENTNAME":
                                                component.AppendParentName = true;
                                                break;
                                            case "SIMPLECHILD":
                                                component.AppendIndex = false;
                                                break;
                                            case "REBOOTAFTERUPDATE":
                                                component.RebootAfterUpdate = true;
                                                break;
                                            case "SIGN":
                                                component.Sign = true;
                                                break;
                                            case "DELETEENTRY":
                                                component.DeleteEntry.Add(eValue);
                                                break;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("ReadContentsFile() threw an exception while reading file " + filePath + ": ", e);
                                    }
                                }

                                if (component.Weight == 0)
                                {
                                    component.Weight = 1;
                                }

                                if (string.IsNullOrWhiteSpace(component.FriendlyName))
                                {
                                    component.FriendlyName = component.Name;
                                }

                                if (string.IsNullOrWhiteSpace(component.Group))
                                {
                                    Log.Error("Component " + component.FriendlyName + " does not have a group, defaulting to SV2.");
                                    component.Group = "SV2";
                                }

                                if (string.IsNullOrWhiteSpace(component.PrototypeIndexListCommand))
                                {
                                    //add all non-prototype components to the export list, prototypes will be added at runtime
                                    updatePackage.FirmwareComponentList.Add(component);
                                }
                                else
                                {
                                    //prototypes are stored seperately, may have children that we need to defined and can't find from the contents file yet
                                    perFilePrototypes.Add(component);
                                }
                            }
                        }

                        for (int i = 0; i < updatePackage.FirmwareComponentList.Count; ++i)
                        {
                            FirmwareComponent component = updatePackage.FirmwareComponentList[i];

                            if (component.ComponentImportance == Importance.Primary)
                            {
                                updatePackage.Version = component.VersionList[0]; //should only be one version
                            }

                            if (string.IsNullOrWhiteSpace(component.UpdateFileMD5) &&
                                !string.IsNullOrWhiteSpace(component.UpdateFileName) &&
                                !component.UpdateFileName.Contains("%"))
                            {
                                bool fileFound = false;
                                if (File.Exists(sourceFolder + component.UpdateFileName))
                                {
                                    fileFound = true;
                                }
                                else if (component.UpdateFileName.EndsWith(".ppm"))
                                {
                                    //files were split, recombine back to original file
                                    string filenameWithoutExtension = component.UpdateFileName.Substring(0, component.UpdateFileName.Length - 3) + "*";
                                    string[] splitFilePaths = Directory.GetFiles(sourceFolder, filenameWithoutExtension);
                                    if (splitFilePaths.Length > 0)
                                    {
                                        try
                                        {
                                            StreamWriter output = File.CreateText(sourceFolder + component.UpdateFileName);
                                            System.Drawing.Bitmap fileType = new System.Drawing.Bitmap(splitFilePaths[0], true);

                                            output.WriteLine("P3");
                                            output.WriteLine("#Created by FirmwareUpdater");
                                            output.WriteLine(fileType.Width.ToString() + " " + fileType.Height.ToString());
                                            output.WriteLine("255");
                                            string line = string.Empty;
                                            for (int col = 0; col < fileType.Height; ++col)
                                            {
                                                for (int row = 0; row < fileType.Width; ++row)
                                                {
                                                    System.Drawing.Color pixelColor = fileType.GetPixel(row, col);
                                                    line += pixelColor.R.ToString() + " " + pixelColor.G.ToString() + " " + pixelColor.B.ToString() + " ";
                                                    if (line.Length > 58)
                                                    {
                                                        output.WriteLine(line);
                                                        line = string.Empty;
                                                    }
                                                }
                                            }
                                            if (!string.IsNullOrWhiteSpace(line))
                                            {
                                                output.WriteLine(line);
                                            }
                                            output.Close();
                                            fileType.Dispose();
                                            fileFound = true;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                if (fileFound)
                                {
                                    long fileSize = 0;
                                    string fileMD5 = null;
                                    GetFileInfo(sourceFolder + component.UpdateFileName, out fileSize, out fileMD5);

                                    component.Size = fileSize;
                                    component.UpdateFileMD5 = fileMD5.ToLower();

                                    if (component.VersionList[0].ToLower() == "%filemd5%")
                                    {
                                        component.VersionList[0] = component.UpdateFileMD5;
                                    }

                                    if (component is FileSystemComponent)
                                    {
                                        FileSystemComponent fileSystemComponent = (FileSystemComponent)component;
                                        if (!string.IsNullOrWhiteSpace(fileSystemComponent.VersionCommand))
                                        {
                                            //calculate block size, and block count
                                            int blockSize = 1024;
                                            while (fileSize % blockSize != 0)
                                            {
                                                blockSize /= 2;
                                            }
                                            fileSystemComponent.VersionCommand = fileSystemComponent.VersionCommand.Replace("%filesize%", (fileSize / blockSize).ToString()).Replace("%blocksize%", blockSize.ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    updatePackage.FirmwareComponentList.RemoveAt(i);
                                    --i;
                                }
                            }
                        }

                        if (string.IsNullOrWhiteSpace(updatePackage.Version) && updatePackage.FirmwareComponentList.Count > 0 && updatePackage.FirmwareComponentList[0].VersionList.Count > 0)
                        {
                            updatePackage.Version = updatePackage.FirmwareComponentList[0].VersionList[0];
                        }

                        if (string.IsNullOrWhiteSpace(updatePackage.OriginalProductInformation.UpnpIdentifier))
                        {
                            updatePackage.OriginalProductInformation.UpnpIdentifier = "mono-upnp-sv2";
                        }

                        if (updatePackage.ProductIdentifierList.Count > 0)
                        {
                            packageList.Add(updatePackage);

                            string oemFilePath = null;
                            if (File.Exists(filePath + ".oem"))
                            {
                                oemFilePath = filePath + ".oem";
                            }
                            else if (File.Exists(filePath.Substring(0, filePath.Length - 3) + "oem"))
                            {
                                oemFilePath = filePath.Substring(0, filePath.Length - 3) + "oem";
                            }

                            if (oemFilePath != null)
                            {
                                XmlDocument oemDocument = new XmlDocument();
                                oemDocument.Load(oemFilePath);
                                XmlElement oemRoot = oemDocument.DocumentElement;
                                if (oemRoot.HasChildNodes)
                                {
                                    for (int i = 0; i < oemRoot.ChildNodes.Count; ++i)
                                    {
                                        string elementName = oemRoot.ChildNodes[i].Name.ToUpper();
                                        if (elementName == "UPNPIDENTIFIER")
                                        {
                                            updatePackage.OemProductInformation.UpnpIdentifier = oemRoot.ChildNodes[i].InnerText;
                                        }
                                        else if (elementName == "MANUFACTURER")
                                        {
                                            updatePackage.OemProductInformation.Manufacturer = oemRoot.ChildNodes[i].InnerText;
                                        }
                                        else if (elementName == "MANUFACTURERURL")
                                        {
                                            updatePackage.OemProductInformation.ManufacturerUrl = oemRoot.ChildNodes[i].InnerText;
                                        }
                                        else if (elementName == "MODEL")
                                        {
                                            updatePackage.OemProductInformation.ModelList.Add(oemRoot.ChildNodes[i].InnerText);
                                        }
                                        else if (elementName == "MODELURL")
                                        {
                                            updatePackage.OemProductInformation.ModelUrl = oemRoot.ChildNodes[i].InnerText;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A package without a product identifier is dropped and its file released.
                            updatePackage.FileLock.Close();
                        }
                    }
                }
            }

            return packageList;
        }
    }
}
