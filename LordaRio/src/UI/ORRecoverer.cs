/*
 * Builds names and folders for recovered output and reshapes earlier results into that naming
 * after recovery. Names come from a mask plus a list of type tokens, expanded by ParsFnMask:
 * DnMask/DnTypes for folders, and FnMask/FnTypes through GetFileMask for files.
 * CreateResultDirName, CreateResultFileName and the rename methods then add " (2)", " (3)" and so
 * on until the name is free. CreateRecoverResultPath and the four-argument RenameOldNamedFiles
 * overwrite FnMask/FnTypes, so later GetFileMask calls use those values. The Replace flag decides
 * whether existing targets are reused or deleted rather than avoided.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using ZetaLongPaths;

namespace LordaRio.UI
{
	internal class ORRecoverer
	    {
        /// <summary>
        /// Type tokens read by ParsFnMask, compared after lower-casing. The token at index n in a
        /// types list fills placeholder {n} of the mask.
        /// </summary>
        public static readonly string FnName = "name";
        public static readonly string FnFile = "file";
        public static readonly string FnExt = "ext";
        public static readonly string FnDateTime = "datetime";
        /// <summary>
        /// Used only by the timestamp fallback in CreateResultDirName, indexed by Month - 1.
        /// </summary>
        private readonly string[] _months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        public readonly string FiAuto = "auto";
        /// <summary>
        /// Used for the datetime token. In .NET format strings "hh" is the 12-hour clock, so
        /// morning and evening times of the same hour give the same text.
        /// </summary>
        public string DateFormat = "yyyy-MM-dd hh.mm.ss";
        /// <summary>
        /// With the default DnTypes of a single file token, a source named a.doc gives the folder
        /// name "Recovered a.doc".
        /// </summary>
        public string DnMask = "Recovered {0}";
        public List<string> DnTypes = new List<string> { FnFile };
        public bool DateFormatSet;
        public bool DnMaskSet;
        public string FnMask = "Recovered {0}";
        public bool FnMaskSet;
        public List<string> FnTypes = new List<string> { FnFile };
        public bool IsDirectoryCreate;
        public string OutputReportPath;
        /// <summary>
        /// Filled by MoveOldNamedFiles with the final path of each moved file, and cleared at the
        /// start of every call.
        /// </summary>
        public List<ZlpFileInfo> RecoveryFileList = new List<ZlpFileInfo>();
        /// <summary>
        /// When true, CreateResultFileName returns the masked name even if a file already has it,
        /// and the move and rename methods delete an existing target before moving onto it.
        /// </summary>
        public bool Replace;
        /// <summary>
        /// A non-empty value makes CreateRecoverResultPath return it unchanged, skipping all name
        /// generation.
        /// </summary>
        public string SourceTypeFile = "";

        public ORRecoverer()
        {
            InitClassMembers();
        }

        public ORDllWrapper.ORWrapperBase Wrapper { get; private set; }

        public Protection.IKey KeyWorker { get; private set; }

        public ORProduct EmptyProduct { get; private set; }

        protected readonly ORDllWrapper.WrapperFactory WrapperFactory = new ORDllWrapper.WrapperFactory();
        /// <summary>
        /// Sets the process-wide current directory to the internal product folder and checks that
        /// product's DLL dependencies before the wrapper for that handle is created. EmptyProduct
        /// has no supported extensions and is the product given to files routed to the DrSql
        /// branch.
        /// </summary>
        private void InitClassMembers()
        {
            Environment.CurrentDirectory = ProductManager.ProductPath(ProductManager.InternalProductHandle);
            DependencyChecker dependencyChecker = new DependencyChecker();
            dependencyChecker.CheckDllDependencies(Utils.GetDllName(ProductManager.InternalProductHandle));
            Wrapper = WrapperFactory.GetWrapper(ProductManager.InternalProductHandle);
            KeyWorker = CommonUtils.GetKeyWorker();
            EmptyProduct = new ORProduct("none") { Name = "Not Detected" };
            EmptyProduct.SetSupportedExtensions("");
        }

        public void SetWrapper(string product)
        {
            Wrapper = WrapperFactory.GetWrapper(product);
        }

        /// <summary>
        /// Chooses the recovery product from the extension: OLR when its XML flag is set and it
        /// lists the extension, EmptyProduct when the DrSql flag is set and it lists it, otherwise
        /// the internal product. The choice is stored in ftr. The returned product is built from
        /// the internal handle in every branch.
        /// </summary>
        public ORProduct DetectFileRecoveryProduct(ref FileToRecover ftr, string inputFormat = "")
        {
            Logger.Log(LogType.LogInfo, $"Detecting product for {ftr.Path}");
            // Cleared first so that after the call the list holds exactly one handle, the chosen
            // product's.
            ftr.SupportedProductsHandles.Clear();
            if (UGController.UseOlrDllsXmlFlag && UGController.OlrSupportedExtensions.Contains(ftr.Extension))
            {
                ftr.RecoveryProduct = new ORProduct(UGController.ProductsNames.Olr.ToString().ToLower());
            }
            else if (UGController.UseDrSqlDllsXmlFlag && UGController.DrSqlSupportedExtensions.Contains(ftr.Extension))
            {
                ftr.RecoveryProduct = EmptyProduct;
            }
            else
            {
                ftr.RecoveryProduct = new ORProduct(ProductManager.InternalProductHandle);
            }
            ftr.SupportedProductsHandles.Add(ftr.RecoveryProduct.Handle);

            Logger.Log(LogType.LogInfo, $"Product set to {ftr.RecoveryProduct}");
            return new ORProduct(ProductManager.InternalProductHandle);
        }

        /// <summary>
        /// Adds a trailing backslash so names join onto outDir. With a mask, the name is checked
        /// against existing folders and files. Without a mask, a timestamped name is built and not
        /// checked here.
        /// </summary>
        private string CreateResultDirName(string fileName, string outDir)
        {
            if (!outDir.EndsWith("\\"))
                outDir += "\\";
            if (DnTypes != null && DnMask != null && DnMask != "")
            {
                string dirName = outDir + ParsFnMask(DnMask, DnTypes, fileName, ZlpPathHelper.GetExtension(fileName));
                if (!(ZlpIOHelper.DirectoryExists(dirName) || ZlpIOHelper.FileExists(dirName)))
                {
                    return dirName;
                }
                else
                {
                    // The first pass appends " (2)". Later passes replace the number in that
                    // suffix, so the name never gains more than one suffix.
                    int i = 2;
                    bool flag = false;
                    while (ZlpIOHelper.DirectoryExists(dirName) || ZlpIOHelper.FileExists(dirName))
                    {
                        if (!flag)
                        {
                            dirName += " (" + i++ + ")";
                            flag = true;
                        }
                        else
                        {
                            int liOld = i - 1;
                            // Removes the old number plus ")" and appends the next number.
                            // "Recovered a.doc (2)" becomes "Recovered a.doc (3)". From 10 to 11,
                            // three characters "10)" are cut, because the digit count is measured
                            // from the old number.
                            dirName = dirName.Substring(0, dirName.Length - liOld.ToString(CultureInfo.InvariantCulture).Length - 1) + i++ + ")";
                        }
                    }
                    return dirName;
                }
            }
            else
            {
                DateTime dt = DateTime.Now;
                outDir = outDir.TrimEnd('\\');
                outDir += @"\";
                return outDir + string.Format("Recovered {0} {1:d2}-{2}-{3:d2} {4:d2}.{5:d2}.{6:d2}",
                    fileName, dt.Day, _months[dt.Month - 1], dt.Year % 2000, dt.Hour, dt.Minute, dt.Second);
            }
        }

        /// <summary>
        /// Creates the folder and records it in OutputReportPath and IsDirectoryCreate. The second
        /// search matters mainly for the timestamp branch, whose name can already exist when two
        /// calls land in the same second. That search appends "(2)", "(3)" with no space.
        /// </summary>
        public string CreateResultDir(string filename, string outDir)
        {
            string res = CreateResultDirName(filename, outDir);
            if (!ZlpIOHelper.DirectoryExists(res))
            {
                ZlpIOHelper.CreateDirectory(res);
                IsDirectoryCreate = true;
                OutputReportPath = res;
                return res;
            }
            int i = 2;
            string newDir;
            do
            {
                newDir = string.Format("{0}({1})", res, i++);
            } while (ZlpIOHelper.DirectoryExists(newDir));

            ZlpIOHelper.CreateDirectory(newDir);
            IsDirectoryCreate = true;
            OutputReportPath = newDir;
            return newDir;
        }

        /// <summary>
        /// Builds one string per type token, in the same order as the list. An unrecognised token
        /// leaves a null entry, which string.Format prints as empty. A placeholder index at or
        /// beyond types.Count makes string.Format throw. A null types list is not handled here, so
        /// callers check for it.
        /// </summary>
        public string ParsFnMask(string mask, List<string> types, string filename, string ext)
        {
            string[] partArr = new string[types.Count];
            for (int i = 0; i < types.Count; i++)
            {
                if (types[i].ToLower() == FnName)
                {
                    string fileName = ZlpPathHelper.GetFileNameWithoutExtension(filename);
                    partArr[i] = fileName;
                }
                else if (types[i].ToLower() == FnFile)
                {
                    string fileFullName;
                    // A non-empty ext replaces the source extension: a.doc with ext ".txt" gives
                    // "a.txt". ext is expected to include its dot.
                    if (ext == "")
                        fileFullName = ZlpPathHelper.GetFileName(filename);
                    else
                        fileFullName = ZlpPathHelper.GetFileNameWithoutExtension(filename) + ext;
                    partArr[i] = fileFullName;
                }
                else if (types[i].ToLower() == FnExt)
                {
                    string fileExt;
                    // Gives the extension without its dot, so "a.doc" yields "doc".
                    if (ext == "")
                        fileExt = ZlpPathHelper.GetExtension(filename).TrimStart('.');
                    else
                        fileExt = ext.TrimStart('.');
                    partArr[i] = fileExt;
                }
                else if (types[i].ToLower() == FnDateTime)
                {
                    // DateTime.Now is read separately for each datetime token, using DateFormat as
                    // it is at call time.
                    DateTime dt = DateTime.Now;
                    string datetime = dt.ToString(DateFormat);
                    partArr[i] = datetime;
                }
            }
            return string.Format(mask, partArr);
        }

        /// <summary>
        /// fMask is both input and output. Its incoming value is used as the template only when
        /// FnMask or FnTypes is empty. If formatting that template with the file name throws, it is
        /// retried with the raw filename argument. Both paths end by stripping characters invalid
        /// in Windows file names, so the result is a bare name.
        /// </summary>
        public string GetFileMask(string filename, ref string fMask, string ext = "")
        {
            if (FnTypes != null && FnMask != null && FnMask != "")
            {
                fMask = ParsFnMask(FnMask, FnTypes, filename, ext);
            }
            else
            {
                try
                {
                    fMask = ext == ""
                        ? string.Format(fMask, ZlpPathHelper.GetFileName(filename))
                        : string.Format(fMask, ZlpPathHelper.GetFileNameWithoutExtension(filename) + ext);
                }
                catch
                {
                    fMask = string.Format(fMask, filename);
                }
            }

            string fileName = "";
            // Removing the path separators as well keeps a mask value from placing the file in
            // another folder. For example, "Recovered a:b" becomes "Recovered ab".
            List<char> undesiredCharsList = new List<char> {'*', '|', '\\', ':', '"', '<', '>', '?', '/'};
            for (int i = 0; i < fMask.Length; i++)
            {
                if (!undesiredCharsList.Contains(fMask[i]))
                    fileName += fMask[i];
            }
            fMask = fileName;
            return fileName;
        }

        /// <summary>
        /// Joins the masked name onto outDir. With Replace set, an existing file of that name is
        /// accepted, but a folder of that name still forces a suffix.
        /// </summary>
        public string CreateResultFileName(string filename, string outDir, string ext = "")
        {
            string mask = "Recovered {0}";
            GetFileMask(filename, ref mask, ext);
            outDir = outDir.TrimEnd('\\');
            outDir += @"\";
            string fileName = outDir + mask;

            if (Replace && !ZlpIOHelper.DirectoryExists(fileName))
            {
                return fileName;
            }
            int i = 2;
            bool flag = false;
            while (ZlpIOHelper.FileExists(fileName) || ZlpIOHelper.DirectoryExists(fileName))
            {
                if (!flag)
                {
                    // When the generated name keeps the source extension or the requested ext, the
                    // suffix goes before the extension: "Recovered a.doc" becomes "Recovered a
                    // (2).doc". Otherwise it is appended to the whole name.
                    if (ZlpPathHelper.GetExtension(filename) == ZlpPathHelper.GetExtension(fileName) || ZlpPathHelper.GetExtension(fileName) == ext)
                        fileName = outDir + ZlpPathHelper.GetFileNameWithoutExtension(fileName) + " (" + i++ + ")" +
                                   ZlpPathHelper.GetExtension(fileName);
                    else
                        fileName = outDir + ZlpPathHelper.GetFileName(fileName) + " (" + i++ + ")";
                    flag = true;
                }
                else
                {
                    // Trimming the old number and ")" turns "Recovered a (2)" into "Recovered a
                    // (", and then "3)" plus the extension is appended, giving "Recovered a
                    // (3).doc".
                    int li = i - 1;
                    if (ZlpPathHelper.GetExtension(filename) == ZlpPathHelper.GetExtension(fileName) || ZlpPathHelper.GetExtension(fileName) == ext)
                    {
                        string temp = ZlpPathHelper.GetFileNameWithoutExtension(fileName);
                        fileName = outDir + temp.Substring(0, temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) +
                                   i++ +
                                   @")" + ZlpPathHelper.GetExtension(fileName);
                    }
                    else
                    {
                        string temp = ZlpPathHelper.GetFileName(fileName);
                        fileName = outDir + temp.Substring(0, temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) +
                                   i++ +
                                   @")";
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// Stores fnMask and fnTypes even when they are empty or null, which sends GetFileMask to
        /// its "Recovered {0}" fallback. Without subfolders it returns a file path. With subfolders
        /// it returns a file path inside a new folder when a mask and types are given, and
        /// otherwise the new folder itself.
        /// </summary>
        public string CreateRecoverResultPath(string filename, string outDir, bool toSubfolders,
            string fnMask = "", List<string> fnTypes = null)
        {
            if (SourceTypeFile != "")
                return SourceTypeFile;
            outDir = outDir.TrimEnd('\\');
            outDir += @"\";
            FnMask = fnMask;
            FnTypes = fnTypes;
            if (!toSubfolders)
                return CreateResultFileName(filename, outDir);
            if (!string.IsNullOrEmpty(FnMask) && fnTypes != null)
            {
                outDir = CreateResultDir(filename, outDir);
                return CreateResultFileName(filename, outDir);
            }
            return CreateResultDir(filename, outDir);
        }

        /// <summary>
        /// Uses AppDataPath when CompanyShortName is empty and logRoot otherwise, then appends the
        /// product. The folder is created if missing and its path is returned.
        /// </summary>
        public string CreateTempPath(string logRoot, string product)
        {
            string appDataFolder;
            if (string.IsNullOrEmpty(ProductManager.CompanyShortName))
                appDataFolder = ProductManager.AppDataPath.TrimEnd('\\') + "\\" + product;
            else
            {
                logRoot = logRoot.TrimEnd('\\');
                appDataFolder = logRoot + "\\" + product;
            }
            if (!ZlpIOHelper.DirectoryExists(appDataFolder))
                ZlpIOHelper.CreateDirectory(appDataFolder);
            return appDataFolder;
        }

        /// <summary>
        /// Moves the files of a previous result folder into outDirectory under generated names,
        /// then deletes that folder. If both paths are the same ignoring case, nothing is moved and
        /// RecoveryFileList stays empty.
        /// </summary>
        public string MoveOldNamedFiles(string resultPath, string outDirectory, string originalFilename = "")
        {
            RecoveryFileList.Clear();
            if (string.Compare(resultPath, outDirectory, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return outDirectory;
            }
            ZlpDirectoryInfo d = new ZlpDirectoryInfo(resultPath);
            // The last character of FullName is dropped, so a trailing separator is expected. Date
            // and ticks are added so the temporary name does not match an existing folder.
            string newRenamedDir = d.FullName.Substring(0, d.FullName.Length - 1) + " " + DateTime.Now.ToString("yyyy-MM-dd hh.mm.ss") + " " + DateTime.Now.Ticks + "\\";
            d.MoveTo(newRenamedDir);
            foreach (ZlpFileInfo fiOld in d.GetFiles())
            {
                // With no original name, each file is named from its own name. Otherwise every
                // file is named from originalFilename and its own extension, and collisions
                // between them get numbered suffixes.
                if (originalFilename == "")
                {
                    string newResFile = CreateResultFileName(fiOld.Name, outDirectory, ZlpPathHelper.GetExtension(fiOld.Extension));

                    // Under Replace, CreateResultFileName may return an existing file's name, so
                    // that file is deleted before the move.
                    if (Replace && ZlpIOHelper.FileExists(newResFile))
                    {
                        ZlpIOHelper.DeleteFile(newResFile);
                    }
                    fiOld.MoveTo(newResFile);
                    RecoveryFileList.Add(new ZlpFileInfo(newResFile));
                }
                else
                {
                    string newResFile = CreateResultFileName(originalFilename, outDirectory, ZlpPathHelper.GetExtension(fiOld.Extension));

                    if (Replace && ZlpIOHelper.FileExists(newResFile))
                    {
                        ZlpIOHelper.DeleteFile(newResFile);
                    }
                    fiOld.MoveTo(newResFile);
                    RecoveryFileList.Add(new ZlpFileInfo(newResFile));
                }
            }
            // The working directory is reset before the recursive delete. A failure there only
            // logs a warning, so the moved files are still reported.
            Environment.CurrentDirectory = ProductManager.ProductPath();
            try
            {
                d.Delete(true);
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.LogWarning, "Could not delete dir " + d.FullName + "; Message: " + ex.Message);
            }
            resultPath = outDirectory;
            return resultPath;
        }

        /// <summary>
        /// Renames every file whose name contains recoveredFileName (compared with culture rules)
        /// to the original base name plus the file's own extension. A file is left unchanged if
        /// that target already exists, so when several files match, only the first of each
        /// extension is renamed.
        /// </summary>
        public void RenameOldNamedFiles(string resultPath, string originalFileName, string recoveredFileName)
        {
            ZlpDirectoryInfo d = new ZlpDirectoryInfo(resultPath);
            ZlpFileInfo[] fis = d.GetFiles();
            // Holds the original name without its extension.
            string fileNameWithExt = ZlpPathHelper.GetFileNameWithoutExtension(originalFileName);
            foreach (ZlpFileInfo fiOld in fis)
            {
                if (fiOld.Name.IndexOf(recoveredFileName, StringComparison.CurrentCulture) != -1)
                {
                    string newResFile = resultPath + Path.DirectorySeparatorChar + fileNameWithExt + fiOld.Extension;
                    if (!ZlpIOHelper.FileExists(newResFile))
                    {
                        fiOld.MoveTo(newResFile);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the file mask to a result folder's single file. The method stops when the folder
        /// has more than one file or any subfolder, so the loop handles at most one file.
        /// </summary>
        public void RenameOldNamedFiles(string resultPath, string originalFileName,
            string fnMask = "", List<string> fnTypes = null)
        {
            FnMask = fnMask;
            FnTypes = fnTypes;
            ZlpDirectoryInfo originalDir = new ZlpDirectoryInfo(resultPath);
            ZlpFileInfo[] filesInOriginalDir = originalDir.GetFiles();
            ZlpDirectoryInfo[] originalSubdirs = originalDir.GetDirectories();
            bool isOriginalFileNameEmpty = string.IsNullOrEmpty(ZlpPathHelper.GetFileNameWithoutExtension(originalFileName));
            List<string> createdNewFileNames = new List<string>();
            // Folders with several outputs or nested results keep their existing names.
            if (filesInOriginalDir.Length > 1 || originalSubdirs.Length != 0)
                return;
            foreach (ZlpFileInfo fiOld in filesInOriginalDir)
            {
                string renamed = "Recovered {0}";
                GetFileMask(originalFileName, ref renamed, fiOld.Extension);
                resultPath = resultPath.TrimEnd('\\');
                resultPath += @"\";
                string fileName = resultPath + renamed;
                // A file already bearing its target name is left in place and only recorded.
                if (fileName != fiOld.FullName)
                {
                    int i = 2;
                    bool flag = false;
                    // Without Replace, numbered suffixes are added until no file on disk has the
                    // name. With Replace, the existing file is deleted before the move.
                    if (!Replace)
                    {
                        while (ZlpIOHelper.FileExists(fileName))
                        {
                            if (!flag)
                            {
                                if (ZlpPathHelper.GetExtension(fiOld.Extension) == ZlpPathHelper.GetExtension(fileName))
                                    fileName = resultPath + ZlpPathHelper.GetFileNameWithoutExtension(fileName) + " (" + i++ +
                                               ")" +
                                               ZlpPathHelper.GetExtension(fileName);
                                else
                                    fileName = resultPath + ZlpPathHelper.GetFileName(fileName) + " (" + i++ + ")";
                                flag = true;
                            }
                            else
                            {
                                int li = i - 1;
                                if (ZlpPathHelper.GetExtension(fiOld.Extension) == ZlpPathHelper.GetExtension(fileName))
                                {
                                    string temp = ZlpPathHelper.GetFileNameWithoutExtension(fileName);
                                    fileName = resultPath +
                                               temp.Substring(0,
                                                   temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) +
                                               i++ +
                                               @")" + ZlpPathHelper.GetExtension(fileName);
                                }
                                else
                                {
                                    string temp = ZlpPathHelper.GetFileName(fileName);
                                    fileName = resultPath +
                                               temp.Substring(0,
                                                   temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) +
                                               i++ +
                                               @")";
                                }
                            }
                        }
                    }
                    // A second pass keeps names chosen during this call distinct from each other,
                    // independent of what is on disk.
                    i = 2;
                    flag = false;
                    while (createdNewFileNames.Contains(fileName))
                    {
                        if (!flag)
                        {
                            if (ZlpPathHelper.GetExtension(fiOld.Extension) == ZlpPathHelper.GetExtension(fileName))
                                fileName = resultPath + ZlpPathHelper.GetFileNameWithoutExtension(fileName) + " (" + i++ +
                                           ")" +
                                           ZlpPathHelper.GetExtension(fileName);
                            else
                                fileName = resultPath + ZlpPathHelper.GetFileName(fileName) + " (" + i++ + ")";
                            flag = true;
                        }
                        else
                        {
                            int li = i - 1;
                            if (ZlpPathHelper.GetExtension(fiOld.Extension) == ZlpPathHelper.GetExtension(fileName))
                            {
                                string temp = ZlpPathHelper.GetFileNameWithoutExtension(fileName);
                                fileName = resultPath + temp.Substring(0, temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) + i++ +
                                           @")" + ZlpPathHelper.GetExtension(fileName);
                            }
                            else
                            {
                                string temp = ZlpPathHelper.GetFileName(fileName);
                                fileName = resultPath + temp.Substring(0, temp.Length - li.ToString(CultureInfo.InvariantCulture).Length - 1) + i++ +
                                             @")";
                            }
                        }
                    }


                    createdNewFileNames.Add(fileName);
                    // Deleting first lets the move take the name under Replace.
                    if (Replace && ZlpIOHelper.FileExists(fileName))
                    {
                        ZlpIOHelper.DeleteFile(fileName);
                    }

                    fiOld.MoveTo(fileName);
                }
                else
                {
                    createdNewFileNames.Add(fileName);
                }
            }
        }

        /// <summary>
        /// Moves a previous result folder to a fresh name from CreateResultDirName, using its
        /// current DnMask/DnTypes. If the paths match ignoring case, outDirectory is returned
        /// untouched. A failed move is logged, and whatever d reports is still returned.
        /// </summary>
        public string RenameOldDir(string fileName, string originalResPath, string outDirectory, string recoveryProduct = "")
        {
            if (string.Compare(originalResPath, outDirectory, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return outDirectory;
            }
            Logger.Log(LogType.LogInfo, string.Format("Renaming old dir: {0}", originalResPath));
            Environment.CurrentDirectory = ProductManager.ProductPath();
            ZlpDirectoryInfo d = new ZlpDirectoryInfo(originalResPath);
            string newRenamedDir = "";
            try
            {
                newRenamedDir = CreateResultDirName(fileName, outDirectory);
                d.MoveTo(newRenamedDir);
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.LogWarning, string.Format("Could not rename old-style dir. Original name: {0}; Desired name: {1}. Message: {2}", originalResPath, newRenamedDir, ex.Message));
            }
            return d.FullName; ;
        }

        /// <summary>
        /// Upper-cases only the character right after the "Pass 1: " prefix (index 8), so "Pass 1:
        /// scanning" becomes "Pass 1: Scanning". A string of 8 characters or fewer makes the array
        /// access throw.
        /// </summary>
        public void CorrectPassCasing(ref string pass)
        {
            string upPass = pass.ToUpper();
            int i = "Pass 1: ".Length;
            char[] ca = pass.ToCharArray();
            ca[i] = upPass[i];
            pass = new string(ca);
        }
    }
}
