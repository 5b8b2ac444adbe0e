/*
 * Runs a step-by-step window in which the user picks a product, a release branch and a removable
 * drive, then starts making the card on a background task. Products are read from products.xml
 * when the window loads. The three branches are built in code, and drives are rescanned from the
 * system's ready removable drives. Each list's selection handler stores the choice, rebinds its
 * summary panel and calls SetView to move to the next step; clicking a summary panel clears that
 * choice and the later ones and steps back. SetView decides which panels show, and the callbacks
 * handed to MediaCreater feed the progress panels and the shared progress bar while creation runs.
 */
using Ionic.Zip;
using RecoverySD.Core;
using RecoverySD.UpdateService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace RecoverySD
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays false until Window_Loaded has filled the lists and set the first view, so the
        /// three SelectionChanged handlers ignore any selection events raised during start-up.
        /// </summary>
        private bool isGUIReady = false;
        /// <summary>
        /// Bound to lbProducts in the constructor; because it is observable, items added in
        /// Window_Loaded appear in the list without rebinding.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<Product> _products;
        System.Collections.ObjectModel.ObservableCollection<Branch> _branches;
        System.Collections.ObjectModel.ObservableCollection<MediaDrive> _mediadrives;

        eViewState _ViewState = eViewState.eSelectProduct;
        /// <summary>
        /// The running card creation; the summary panels do not step back while it runs.
        /// </summary>
        Task _Creation;
        /// <summary>
        /// Starts as an empty Product so the summary panel has a non-null DataContext before
        /// anything is chosen; the selection handler later replaces the object and must rebind the
        /// panel.
        /// </summary>
        Product _SelectedProduct = new Product();
        Branch _SelectedBranch = new Branch();
        MediaDrive _SelectedMedia = new MediaDrive();

        public MainWindow()
        {
            // The named controls used below only exist after InitializeComponent, so the bindings
            // must come after it.
            InitializeComponent();
            _products = new System.Collections.ObjectModel.ObservableCollection<Product>();
            lbProducts.ItemsSource = _products;

            _branches = new System.Collections.ObjectModel.ObservableCollection<Branch>();
            lbBranches.ItemsSource = _branches;

            _mediadrives = new System.Collections.ObjectModel.ObservableCollection<MediaDrive>();
            lbMedia.ItemsSource = _mediadrives;


            spSelectedProduct.DataContext = _SelectedProduct;
            spSelectedBranch.DataContext = _SelectedBranch;
            spSelectedMedia.DataContext = _SelectedMedia;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The file name is relative, so it is resolved against the process's current
            // directory; if the file is missing, XDocument.Load throws and the window finishes
            // loading with nothing filled in.
            XDocument doc = XDocument.Load("products.xml");

            // Descendants searches at any depth, so a Product element nested anywhere under the
            // root is taken, in document order, and the list shows products in that order.
            foreach (XElement element in doc.Root.Descendants("Product"))
            {

                Product prod = new Product();
                // Each Product needs Name and Image child elements; if one is absent, Element
                // returns null and reading Value throws.
                prod.Name = element.Element("Name").Value;
                // The image name is joined to the images folder, so an Image value of card.png
                // becomes images/card.png.
                prod.Image = @"images/" + element.Element("Image").Value;

                prod.Items = new List<ProductItem>();

                foreach (XElement el in element.Descendants("Item"))
                {
                    // Item elements are also found at any depth inside this Product, and each one
                    // becomes a ProductItem built from its element.
                    ProductItem item = new ProductItem(el);
                    //Load actions
                    XElement application = (from xml in doc.Root.Descendants("Application")
                                            where xml.Attribute("UUID").Value == el.Attribute("UUID").Value
                                            select xml).FirstOrDefault();
                    // The matching Application is searched across the whole document by exact,
                    // case-sensitive string comparison of the UUID attributes; FirstOrDefault
                    // takes the first match, or null when no Application has that UUID, and that
                    // null is passed on to LoadActions.
                    item.LoadActions(application);

                    prod.Items.Add(item);
                }

                _products.Add(prod);
            }


            // The three branches are fixed here rather than read from the file; the order they are
            // added is the order the list shows them, with Release first.
            Branch branch = new Branch();
            branch.Mode = RecoverySD.UpdateService.Mode.Release;
            branch.Name = "Release";
            // The color is kept as a hex string, as #RRGGBB, for the item template to use.
            branch.Color = "#39B54A";
            branch.Image = @"images/BranchIcon.png";
            branch.Description = "recommended";
            _branches.Add(branch);

            branch = new Branch();
            branch.Mode = RecoverySD.UpdateService.Mode.Prerelease;
            branch.Name = "PreRelease";
            branch.Color = "#FFDE17";
            branch.Image = @"images/BranchIcon.png";
            branch.Description = "preview releases";
            _branches.Add(branch);


            branch = new Branch();
            branch.Mode = RecoverySD.UpdateService.Mode.Testing;
            branch.Name = "Testing";
            branch.Color = "#F26522";
            branch.Image = @"images/BranchIcon.png";
            branch.Description = "dangerous";
            _branches.Add(branch);



            // Order matters: drives are scanned and the first view is set before isGUIReady
            // becomes true, so nothing done during loading is treated as a user's choice.
            UpdateMediaDrives();
            SetView(eViewState.eInit);
            isGUIReady = true;
        }

        void UpdateMediaDrives()
        {
            // The list is rebuilt from scratch on every call; clearing the bound collection also
            // removes whatever drive was selected in lbMedia.
            _mediadrives.Clear();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if (drive.DriveType == DriveType.Removable)
                {
                    // A removable drive that is not ready, such as a card reader with no card in
                    // it, is left out, because reading its details would fail.
                    if (drive.IsReady)
                    {
                        MediaDrive media = new MediaDrive();


                        // The name is the drive's root, such as E:\, which is what identifies the
                        // chosen target later.
                        media.Name = drive.Name;
                        media.Image = "images/MediaIcon.png";
                        media.Description = "Drive";

                        _mediadrives.Add(media);
                    }
                }
            }
        }


        /// <summary>
        /// Every case sets every panel explicitly, so the result does not depend on the view shown
        /// before; a state with no case here falls to default and leaves the panels as they were.
        /// </summary>
        void SetView(eViewState ViewState)
        {
            switch (ViewState)
            {
                // eInit and eSelectProduct share one layout: only the product topic and list show,
                // and every summary, progress and result panel is hidden.
                case eViewState.eInit:
                case eViewState.eSelectProduct:
                    spSelectedProduct.Visibility = Visibility.Hidden;
                    spSelectedBranch.Visibility = Visibility.Hidden;
                    spSelectedMedia.Visibility = Visibility.Hidden;

                    topicSelectProduct.Visibility = Visibility.Visible;
                    lbProducts.Visibility = Visibility.Visible;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;
                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Hidden;
                    pbProgressBar.Visibility = Visibility.Hidden;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // From here the summary panels fill in one per finished step; choosing a branch
                // shows only the product summary.
                case eViewState.eSelectBranch:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Hidden;
                    spSelectedMedia.Visibility = Visibility.Hidden;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Visible;
                    lbBranches.Visibility = Visibility.Visible;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;
                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Hidden;
                    pbProgressBar.Visibility = Visibility.Hidden;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // Both product and branch summaries show while drives are listed for choosing.
                case eViewState.eSelectMedia:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Hidden;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Visible;
                    lbMedia.Visibility = Visibility.Visible;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Hidden;
                    pbProgressBar.Visibility = Visibility.Hidden;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // Used when the scan found no removable ready drive: the media topic stays, the
                // empty list is hidden and the no-media text is shown instead.
                case eViewState.eSelectMediaNoMediaAvailable:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Hidden;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Visible;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Visible;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Hidden;
                    pbProgressBar.Visibility = Visibility.Hidden;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // All three summaries show together with the ready text and the create button;
                // this is the only state in which bCreateSD is visible.
                case eViewState.eReadyToStartCreation:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Visible;
                    bCreateSD.Visibility = Visibility.Visible;

                    textOverallProgress.Visibility = Visibility.Hidden;
                    pbProgressBar.Visibility = Visibility.Hidden;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // The progress states build on each other: downloading shows the overall bar with
                // the download summary and the current-item panel.
                case eViewState.eCreating_Downloading:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Visible;
                    pbProgressBar.Visibility = Visibility.Visible;

                    spDownloadingProgress.Visibility = Visibility.Visible;
                    spDownloadingProgressItem.Visibility = Visibility.Visible;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // Preparing keeps the download summary visible but hides the per-item panel, and
                // adds the preparing panel.
                case eViewState.eCreating_Preparing:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Visible;
                    pbProgressBar.Visibility = Visibility.Visible;

                    spDownloadingProgress.Visibility = Visibility.Visible;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Visible;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // Copying keeps the download and preparing panels and adds the copying panel.
                case eViewState.eCreating_Copying:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Visible;
                    pbProgressBar.Visibility = Visibility.Visible;

                    spDownloadingProgress.Visibility = Visibility.Visible;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Visible;

                    spCopyingProgress.Visibility = Visibility.Visible;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;


                    break;
                // The failed state has the same visibility as eCreating_Copying, so the panels
                // stay as they were when copying stopped.
                case eViewState.eCreating_CopyingFailed:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Visible;
                    pbProgressBar.Visibility = Visibility.Visible;

                    spDownloadingProgress.Visibility = Visibility.Visible;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Visible;

                    spCopyingProgress.Visibility = Visibility.Visible;

                    MediaCreated.Visibility = Visibility.Hidden;
                    textMediaCreated.Visibility = Visibility.Hidden;

                    break;
                // On success the step panels are hidden and the created message shows, while the
                // overall bar stays visible.
                case eViewState.eCreatingSuccessfull:
                    spSelectedProduct.Visibility = Visibility.Visible;
                    spSelectedBranch.Visibility = Visibility.Visible;
                    spSelectedMedia.Visibility = Visibility.Visible;

                    topicSelectProduct.Visibility = Visibility.Hidden;
                    lbProducts.Visibility = Visibility.Hidden;

                    topicSelectBranch.Visibility = Visibility.Hidden;
                    lbBranches.Visibility = Visibility.Hidden;

                    topicSelectMedia.Visibility = Visibility.Hidden;
                    lbMedia.Visibility = Visibility.Hidden;

                    textNoMedia.Visibility = Visibility.Hidden;

                    textReady.Visibility = Visibility.Hidden;
                    bCreateSD.Visibility = Visibility.Hidden;

                    textOverallProgress.Visibility = Visibility.Visible;
                    pbProgressBar.Visibility = Visibility.Visible;

                    spDownloadingProgress.Visibility = Visibility.Hidden;
                    spDownloadingProgressItem.Visibility = Visibility.Hidden;

                    spPreparingProgress.Visibility = Visibility.Hidden;

                    spCopyingProgress.Visibility = Visibility.Hidden;

                    MediaCreated.Visibility = Visibility.Visible;
                    textMediaCreated.Visibility = Visibility.Visible;

                    break;

                default:
                    break;
            }
        }


        private void LastVersion_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no product is chosen.
            if (lbProducts.SelectedItem == null) return;
            UpdateInfoRequest request = new UpdateInfoRequest();


            Product product = (Product)lbProducts.SelectedItem;

            // The mode is fixed to Release here and is not taken from the branch chosen in
            // lbBranches.
            request.credential.mode = RecoverySD.UpdateService.Mode.Release;
            request.credential.mashineid = "";
            request.updateinforequestparts = new List<UpdateInfoRequestPart>();

            foreach (ProductItem item in product.Items)
            {
                // One request part is added per item of the selected product, each carrying the
                // item's UUID and version 0.0.0.0.
                UpdateInfoRequestPart p = new UpdateInfoRequestPart();
                p.uuid = item.UUID;
                p.version.major = 0;
                p.version.minor = 0;
                p.version.maintanence = 0;
                p.version.build = 0;
                request.updateinforequestparts.Add(p);
            }
            // The returned value is not kept, so this click changes nothing in the window.
            UpdateServiceProxy.GetUpdateInfo(request);
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            if (lbProducts.SelectedItem == null) return;

            Product product = (Product)lbProducts.SelectedItem;

            foreach (ProductItem item in product.Items)
            {

            }
        }

        void UpdateDownloadingItem(ProgressInfo _pi)
        {
            // Sets the panel showing the item now being downloaded; the first such report also
            // ends the indeterminate mode that CreateSD_Click turned on, so the bar begins to show
            // real values.
            spDownloadingProgressItem.DataContext = _pi;
            pbProgressBar.IsIndeterminate = false;
        }

        void UpdateDownloadProgress(ProgressInfo _pi)
        {
            spDownloadingProgress.DataContext = _pi;
            // Progress is nullable; when it has no value the bar keeps its last value and only the
            // panel text changes. The cast to int drops any fractional part, so 42.7 would show as
            // 42.
            if (_pi.Progress.HasValue)
                pbProgressBar.Value = (int)_pi.Progress.Value;
        }

        void UpdatePrepareProgress(ProgressInfo _pi)
        {
            // Same pattern as the download callback, but feeding the preparing panel; all three
            // stage callbacks write the same pbProgressBar, so it shows whichever stage reported
            // last.
            spPreparingProgress.DataContext = _pi;
            if (_pi.Progress.HasValue)
                pbProgressBar.Value = (int)_pi.Progress.Value;
        }

        void UpdateCopyingProgress(ProgressInfo _pi)
        {
            // Feeds the copying panel and the shared bar in the same way as the two stages before
            // it.
            spCopyingProgress.DataContext = _pi;
            if (_pi.Progress.HasValue)
                pbProgressBar.Value = (int)_pi.Progress.Value;
        }

        void ShowMessageBox(MessageBoxInfo _pi)
        {
            // Only the text of the MessageBoxInfo is shown, with no caption or buttons set.
            MessageBox.Show(_pi.Text);
        }


        void CreateSD_Click(object sender, RoutedEventArgs e)
        {
            // The three checks run in the order of the steps, so the first missing choice is
            // reported and the view steps back to exactly that step; later checks are not reached.
            if (lbProducts.SelectedItem == null)
            {
                MessageBox.Show("Select product, please!");
                SetView(eViewState.eSelectProduct);
                return;
            }

            if (lbBranches.SelectedItem == null)
            {
                MessageBox.Show("Select Release Category, please!");
                SetView(eViewState.eSelectBranch);
                return;
            }


            if (lbMedia.SelectedItem == null)
            {
                MessageBox.Show("Select microSD Drive, please!");
                SetView(eViewState.eSelectMedia);
                return;
            }

            // The selected items are passed as they come from the lists, with no cast.
            MediaCreater Creater = new MediaCreater();
            // The creation runs on a thread-pool thread, while the callbacks below change WPF
            // controls that only the UI thread may touch, so the window's dispatcher is handed
            // over with them.
            Creater.Dispatcher = this.Dispatcher;
            Creater.Product = lbProducts.SelectedItem;
            Creater.Branch = lbBranches.SelectedItem;
            Creater.Media = lbMedia.SelectedItem;

            // These delegates are how the background work reports back: one per stage, one for the
            // current item, one for messages, and SetView to switch the view between stages.
            Creater.ProgressDownload = new Action<ProgressInfo>(UpdateDownloadProgress);
            Creater.ProgressPrepare = new Action<ProgressInfo>(UpdatePrepareProgress);
            Creater.ProgressCopying = new Action<ProgressInfo>(UpdateCopyingProgress);
            Creater.ProgressDownloadingItem = new Action<ProgressInfo>(UpdateDownloadingItem);
            Creater.MessageBoxText = new Action<MessageBoxInfo>(ShowMessageBox);
            Creater.SetView = new Action<eViewState>(SetView);
            // Switching the view first hides bCreateSD, so the button cannot be clicked again
            // while this creation is starting.
            SetView(eViewState.eCreating_Downloading);

            // The bar animates without a value until UpdateDownloadingItem reports the first item.
            pbProgressBar.IsIndeterminate = true;

            // The task is stored so that the summary click handlers can refuse to step back while
            // it has not completed.
            _Creation = Task.Run(() =>
            {
                Creater.DoAsync();
            });
        }

        private void cbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void lbProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isGUIReady)
            {
                // A null selection comes from the step-back handlers clearing the list, and is
                // ignored here so that the view they set is kept.
                if (lbProducts.SelectedItem == null) return;

                // A new object is stored in the field, so the summary panel is rebound; it would
                // otherwise still show the object bound in the constructor.
                _SelectedProduct = (Product)lbProducts.SelectedItem;
                spSelectedProduct.DataContext = _SelectedProduct;
                SetView(eViewState.eSelectBranch);
            }
        }

        /// <summary>
        /// Clicking a chosen summary steps back to that step, but not while a card is being created.
        /// Later choices are cleared as well, because they depend on the earlier one.
        /// </summary>
        private void spSelectedProduct_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Stepping back is blocked while _Creation exists and has not completed; once it has
            // completed, or before any creation, the choices can be changed again.
            if (_Creation != null && !_Creation.IsCompleted) return;
            // Clearing all three lists fires their SelectionChanged handlers with a null
            // selection, which return early, so SetView below decides the view.
            lbProducts.SelectedItem = null;
            lbBranches.SelectedItem = null;
            lbMedia.SelectedItem = null;
            SetView(eViewState.eSelectProduct);
        }

        private void lbBranches_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isGUIReady)
            {
                if (lbBranches.SelectedItem == null) return;

                // As with products, the summary is rebound because the field now holds a different
                // object.
                _SelectedBranch = (Branch)lbBranches.SelectedItem;
                spSelectedBranch.DataContext = _SelectedBranch;
                // Drives are rescanned each time a branch is chosen, so a card inserted after
                // start-up appears; for example, zero ready removable drives leads to the no-media
                // view and one or more leads to the list.
                UpdateMediaDrives();
                if (_mediadrives.Count() > 0)
                    SetView(eViewState.eSelectMedia);
                else
                    SetView(eViewState.eSelectMediaNoMediaAvailable);
            }
        }

        private void spSelectedBranch_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Keeps the chosen product and clears only the branch and the drive, which come after
            // it.
            if (_Creation != null && !_Creation.IsCompleted) return;
            lbBranches.SelectedItem = null;
            lbMedia.SelectedItem = null;
            SetView(eViewState.eSelectBranch);
        }

        private void lbMedia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isGUIReady)
            {
                if (lbMedia.SelectedItem == null) return;

                // A chosen drive completes all three steps, so the view moves straight to the
                // ready state with the create button.
                _SelectedMedia = (MediaDrive)lbMedia.SelectedItem;
                spSelectedMedia.DataContext = _SelectedMedia;
                SetView(eViewState.eReadyToStartCreation);
            }
        }

        private void spSelectedMedia_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clears only the drive choice; the drive list is not rescanned here, so it shows what
            // the last scan found.
            if (_Creation != null && !_Creation.IsCompleted) return;
            lbMedia.SelectedItem = null;
            SetView(eViewState.eSelectMedia);
        }

        private void Product_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Product_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void Branch_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Branch_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void Media_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void Media_MouseLeave(object sender, MouseEventArgs e)
        {
        }
    }
}
