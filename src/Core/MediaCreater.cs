/*
 * Builds recovery media in three phases over the product's parts, taken in Order. It downloads and
 * MD5-checks each part into a local folder, runs its pre-install actions inside that folder, then
 * copies it to the card and describes its install actions in install.xml at the card root.
 * Progress is split 50/20/30 across the phases, and every UI callback is marshalled synchronously
 * through Dispatcher.Invoke. Dispatcher, Product, Branch and Media must be set before Do runs; a
 * failure stops the run, switches to the matching failed view and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using RecoverySD.Actions;
using RecoverySD.UpdateService;
using System.Windows.Threading;

namespace RecoverySD.Core
{
    class MediaCreater
    {
        /// <summary>
        /// The three phase callbacks are optional and are checked for null before use.
        /// </summary>
        public Action<ProgressInfo> ProgressDownload;
        public Action<ProgressInfo> ProgressPrepare;
        public Action<ProgressInfo> ProgressCopying;

        /// <summary>
        /// ProgressDownloadingItem, MessageBoxText and SetView are invoked without a null check, so
        /// they must be assigned before Do runs.
        /// </summary>
        public Action<ProgressInfo> ProgressDownloadingItem;

        public Action<MessageBoxInfo> MessageBoxText;
        public Action<eViewState> SetView;

        /// <summary>
        /// Every callback runs through Invoke on this dispatcher, so the worker blocks until each
        /// UI update has completed.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get;
            set;
        }

        /// <summary>
        /// Cast to Product in Do; its Items supply the parts to process.
        /// </summary>
        public object Product
        {
            get;
            set;
        }

        /// <summary>
        /// Cast to Branch; its Mode selects the download channel and the local folder.
        /// </summary>
        public object Branch
        {
            get;
            set;
        }

        /// <summary>
        /// Each SetProgress method forwards pi to its callback on the dispatcher thread.
        /// </summary>
        public void SetProgressDownloading(ProgressInfo pi)
        {
            if (ProgressDownload != null)
            {
                Dispatcher.Invoke(new Action(() => ProgressDownload(pi)));
            }
        }

        public void SetProgressPreparing(ProgressInfo pi)
        {
            if (ProgressPrepare != null)
            {
                Dispatcher.Invoke(new Action(() => ProgressPrepare(pi)));
            }
        }

        public void SetProgressCopying(ProgressInfo pi)
        {
            if (ProgressCopying != null)
            {
                Dispatcher.Invoke(new Action(() => ProgressCopying(pi)));
            }
        }


        public void SetProgressDownloadingItem(ProgressInfo pi)
        {
            Dispatcher.Invoke(new Action(() => ProgressDownloadingItem(pi)));
        }



        public void ShowMessageBox(MessageBoxInfo pi)
        {
            Dispatcher.Invoke(new Action(() => MessageBoxText(pi)));
        }

        public void SetUIView(eViewState _view)
        {
            Dispatcher.Invoke(new Action(() => SetView(_view)));
        }

        /// <summary>
        /// Contains no await, so Do runs synchronously on the calling thread and the returned task
        /// is already complete.
        /// </summary>
        public async Task<bool> DoAsync()
        {
            SetUIView(eViewState.eCreating_Downloading);
            var result = Do();
            if (result)
            {
                SetUIView(eViewState.eCreatingSuccessfull);
            }
            return result;
        }

        public bool Do()
        {
            var product = ((Product)this.Product);
            var branch = ((Branch)this.Branch);
            var app = ((App)App.Current);
            // The card root comes from the drive name; a trailing backslash is removed so SDPath
            // is kept without a final separator.
            app.SDPath = ((MediaDrive)Media).Name;
            if (app.SDPath.EndsWith("\\"))
            {
                app.SDPath = app.SDPath.Remove(app.SDPath.Length - 1);
            }
            // GetAppDir calls in the preparing and copying phases use app.Mode, while DownloadPart
            // uses branch.Mode; both hold the same value.
            app.Mode = branch.Mode;

            double progress = 0;
            SetProgressDownloading(new ProgressInfo() { Progress = progress, ProgressText = 0f.ToString("P"), Text = "1. Downloading Latest Data..." });
            SetUIView(eViewState.eCreating_Downloading);

            #region Downloads
            // Downloads cover the first 50 of 100 points: each part adds 50/N, so four parts
            // advance 12.5 each.
            const double TOP_PART = 50;
            var parts = product.Items.OrderBy(x => x.Order).ToArray();
            for (var c = 0; c < parts.Count(); c++)
            {
                progress += TOP_PART / parts.Count();

                CallBackProgressBar cb = new CallBackProgressBar(SetProgressDownloadingItem);
                // The first failed part ends the whole run; parts already downloaded stay in their
                // local folders.
                if (DownloadPart(parts[c].UUID, parts[c].Name, cb) == false)
                {
                    SetProgressDownloadingItem(new ProgressInfo() { ProgressText = " - Failed!\n", Text = parts[c].Name });
                    SetUIView(eViewState.eCreating_DownloadingFailed);
                    return false;
                }
                SetProgressDownloadingItem(new ProgressInfo() { ProgressText = " - Ok\n", Text = parts[c].Name });
                SetProgressDownloading(new ProgressInfo() { Progress = progress, ProgressText = ((c + 1d) / parts.Count()).ToString("P"), Text = "1. Downloading Latest Data..." });
            }
            SetProgressDownloading(new ProgressInfo() { Progress = progress, ProgressText = "Done", Text = "1. Downloading Latest Data..." });
            #endregion

            #region Preparing
            // Preparing adds up to 20 points: a part with M pre-install actions adds 20/N/M per
            // action, so with N = 2 and M = 4 each action adds 2.5.
            const double MID_PART = 20;
            SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = 0f.ToString("P"), Text = "2. Preparing Data..." });
            SetUIView(eViewState.eCreating_Preparing);

            // Collects one Application element per part with install actions during the copy phase
            // and is saved to the card only at the end.
            var install_doc = new XDocument(new XElement("Install"));
            // The process-wide working directory is saved so it can be restored after each part's
            // pre-install actions.
            var current_dir = System.IO.Directory.GetCurrentDirectory();
            for (var c = 0; c < parts.Count(); c++)
            {
                if (parts[c].PreInstall.Count() > 0)
                {
                    var dir = GetAppDir(parts[c].UUID, app.Mode);
                    // Pre-install actions run with the part's download folder as the working
                    // directory; it is restored after the part, and also before returning on
                    // failure.
                    System.IO.Directory.SetCurrentDirectory(dir);

                    var preinstalls = parts[c].PreInstall.OrderBy(x => x.Order).ToArray();

                    if (preinstalls.Count() > 0)
                    {
                        for (var d = 0; d < preinstalls.Count(); d++)
                        {
                            progress += MID_PART / parts.Count() / preinstalls.Count();

                            try
                            {
                                // Any exception from an action aborts the run, showing the
                                // exception text in the preparing progress line.
                                preinstalls[d].Execute();
                            }
                            catch (Exception err)
                            {
                                SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = "Failed :: " + err.ToString(), Text = "2. Preparing Data..." });
                                System.IO.Directory.SetCurrentDirectory(current_dir);
                                SetUIView(eViewState.eCreating_PreparingFailed);
                                return false;
                            }

                            SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = ((c + 1f) / parts.Count() / preinstalls.Count()).ToString("P"), Text = "2. Preparing Data..." });
                        }
                    }
                    else
                    {
                        progress += MID_PART / parts.Count() / parts[c].PreInstall.Count();
                        SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = ((c + 1f) / parts.Count() / parts[c].PreInstall.Count()).ToString("P"), Text = "2. Preparing Data..." });
                    }

                    System.IO.Directory.SetCurrentDirectory(current_dir);
                }
                else
                {
                    progress += MID_PART / parts.Count();
                    SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = ((c + 1f) / parts.Count()).ToString("P"), Text = "2. Preparing Data..." });
                }
            }
            SetProgressPreparing(new ProgressInfo() { Progress = progress, ProgressText = "Done", Text = "2. Preparing Data..." });
            #endregion

            #region FilesCopying
            // Copying adds 30/N only for parts that have install actions; progress is forced to
            // 100 once the loop ends.
            const double BOTTOM_PART = 30;
            SetProgressCopying(new ProgressInfo() { Progress = progress, ProgressText = 0f.ToString("P"), Text = "3. Copying files to microSD..." });
            SetUIView(eViewState.eCreating_Copying);
            for (var c = 0; c < parts.Count(); c++)
            {
                //PART COPYING
                var srcdir = GetAppDir(parts[c].UUID, app.Mode);
                // InstallDir places the part under Install\<UUID as 32 hex digits> on the card;
                // SDroot copies it straight to the card root.
                var dstdir = "";
                switch (parts[c].Destination)
                {
                    case AppDestination.InstallDir:
                        dstdir = System.IO.Path.Combine(app.SDPath, "Install", parts[c].UUID.ToString("N"));
                        break;

                    case AppDestination.SDroot:
                        dstdir = app.SDPath;
                        break;
                }

                // Existing files on the card are kept, since CopySrc never overwrites, and the
                // part's Exclude or Include lists filter names.
                CopyFunctions.CopySrc(srcdir, dstdir, null, parts[c].Exclude, parts[c].Include);

                // Parts without install actions are copied but get no entry in install.xml.
                if (parts[c].Install.Count() > 0)
                {
                    // Produces Install/Application(Name, UUID, Order)/Actions/Action(Name, Order,
                    // Function)/Parameters, with one child element per parameter.
                    var partDoc = new XElement("Application", new XAttribute("Name", parts[c].Name), new XAttribute("UUID", parts[c].UUID.ToString("N")), new XAttribute("Order", parts[c].Order));
                    install_doc.Root.Add(partDoc);

                    var actionsNode = new XElement("Actions");
                    partDoc.Add(actionsNode);

                    foreach (var act in parts[c].Install)
                    {
                        var actionDoc = new XElement("Action", new XAttribute("Name", act.Name), new XAttribute("Order", act.Order));

                        // Each ActionFunction maps to the Function string written to the XML; a
                        // value outside these five cases gets no Function attribute.
                        switch (act.Function)
                        {
                            case ActionFunction.PrepareMMC:
                                actionDoc.Add(new XAttribute("Function", "Prepare.eMMC"));
                                break;
                            case ActionFunction.CopyAll:
                                actionDoc.Add(new XAttribute("Function", "Copy.All"));
                                break;
                            case ActionFunction.CopyDir:
                                actionDoc.Add(new XAttribute("Function", "Copy.Dir"));
                                break;
                            case ActionFunction.CopyFile:
                                actionDoc.Add(new XAttribute("Function", "Copy.File"));
                                break;
                            case ActionFunction.ExternalAction:
                                actionDoc.Add(new XAttribute("Function", "External"));
                                break;
                        }

                        var prmsNode = new XElement("Parameters");
                        actionDoc.Add(prmsNode);

                        // Parameters are read as DictionaryEntry pairs; each key becomes an
                        // element name, so keys must be strings that are valid XML names, and
                        // values must be strings.
                        foreach (System.Collections.DictionaryEntry prm in act.Parameters)
                        {
                            prmsNode.Add(new XElement((string)prm.Key, (string)prm.Value));
                        }

                        actionsNode.Add(actionDoc);
                    }

                    progress += BOTTOM_PART / parts.Count();
                    SetProgressCopying(new ProgressInfo() { Progress = progress, ProgressText = ((c + 1f) / parts.Count()).ToString("P"), Text = "3. Copying files to microSD..." });
                }

            }
            progress = 100;
            SetProgressCopying(new ProgressInfo() { Progress = progress, ProgressText = "Done", Text = "3. Copying files to microSD..." });
            #endregion

            // Reached only after all three phases finish, so install.xml is written last.
            install_doc.Save(System.IO.Path.Combine(app.SDPath, "install.xml"));

            SetUIView(eViewState.eCreatingSuccessfull);
            return true;
        }

        private bool DownloadPart(Guid partid, string Name, CallBackProgressBar cbProgressBar)
        {
            var branch = ((Branch)this.Branch);

            // Any earlier copy of the part's folder is deleted and recreated, so a failed download
            // leaves it empty or partly written.
            var dir = GetAppDir(partid, branch.Mode, true, true);

            var md5 = MD5.Create();

            var greq = new DownloadUpdateRequest();
            greq.credential.mode = branch.Mode;
            greq.credential.mashineid = "";
            greq.downloadrequestparts = new List<DownloadUpdateRequestPart>();
            var creq = new DownloadUpdateRequestPart();
            creq.uuid = partid;
            creq.version.major = 0;
            creq.version.minor = 0;
            creq.version.maintanence = 0;
            creq.version.build = 0;
            greq.downloadrequestparts.Add(creq);

            var res = UpdateServiceProxy.DownloadUpdate(greq, Name, cbProgressBar);
            if (res.appstatus != ApplicationStatus.NewVersion)
            {
                SetProgressDownloadingItem(new ProgressInfo() { Progress = 0, ProgressText = "Not Found!", Text = Name });
                return false;
            }

            foreach (var f in res.files)
            {
                // The hash is formatted as lowercase two-digit hex, e.g. byte 0x0A becomes "0a",
                // and compared case-sensitively with the hash sent by the service.
                var hash = md5.ComputeHash(f.file);
                var sb = new StringBuilder();
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x02"));
                }

                if (f.md5 != sb.ToString())
                {
                    ShowMessageBox(new MessageBoxInfo() { Text = "MD5 mismatch!" });
                    return false;
                }
                else
                {
                    // Names that resolve outside dir are rejected before anything is written.
                    var target = GetPathInDir(dir, f.name);
                    if (target == null)
                    {
                        ShowMessageBox(new MessageBoxInfo() { Text = "Invalid file name: " + f.name });
                        return false;
                    }
                    else
                    {
                        System.IO.File.WriteAllBytes(target, f.file);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves name against dir and returns the full path only if it stays inside dir, else
        /// null. The root gets one trailing separator so C:\f\A does not accept C:\f\AB\x; for dir
        /// C:\f\A and name ..\B\x the result is C:\f\B\x, which fails the case-insensitive prefix
        /// test.
        /// </summary>
        private static string GetPathInDir(string dir, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(root, name));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? target : null;
        }

        /// <summary>
        /// Builds FilesDir\&lt;Release|PreRelease|Testing&gt;\&lt;UUID as 32 hex digits&gt; from
        /// the settings base folder. With bCreateDirs the folders are created, and with
        /// bDeleteIfExist an existing app folder and its contents are removed first.
        /// </summary>
        private string GetAppDir(Guid appid, Mode mode, bool bCreateDirs = false, bool bDeleteIfExist = false)
        {
            var basedir = Properties.Settings.Default.FilesDir;
            if (!System.IO.Directory.Exists(basedir) & bCreateDirs)
            {
                System.IO.Directory.CreateDirectory(basedir);
            }

            switch (mode)
            {
                case Mode.Release:
                    basedir = basedir + "\\" + "Release";
                    break;
                case Mode.Prerelease:
                    basedir = basedir + "\\" + "PreRelease";
                    break;
                case Mode.Testing:
                    basedir = basedir + "\\" + "Testing";
                    break;
            }

            var dir = basedir + "\\" + appid.ToString("N");
            if (System.IO.Directory.Exists(dir) & bDeleteIfExist)
            {
                System.IO.Directory.Delete(dir, true);
            }
            if (bCreateDirs) System.IO.Directory.CreateDirectory(dir);

            return dir;
        }

        /// <summary>
        /// Cast to MediaDrive in Do; its Name is taken as the card's root path.
        /// </summary>
        public object Media
        {
            get;
            set;
        }
    }
}
