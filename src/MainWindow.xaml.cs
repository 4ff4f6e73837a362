/*
 * Browses folders in a lazily filled tree, shows the image files of the chosen folder as
 * thumbnails, and lists the metadata tags of the selected image as printed by an external
 * command-line tool. Selecting a tree node stores its path in Folder and starts a one-shot timer
 * that refills thumbList. Selecting a thumbnail shows a preview, stores its path in ImagePath and
 * starts another one-shot timer that runs the tool and refills exifList. ThumbnailView decodes
 * each thumbnail on first read, preferring the file's embedded thumbnail and turning it by the
 * orientation tag that ExifOrientations names. A randomly chosen banner opens a web page built
 * from its file name when clicked.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;

namespace EXIFSpy
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Icons for tree headers, created in Window_Loaded_1 before any node is built;
        /// folder_Expanded later reuses FolderImg for every subfolder node.
        /// </summary>
        private BitmapImage DesktopImg, DiskImg, FolderImg, MyDocsImg, MyPicsImg;
        public CollectionViewSource exifListView { get; set; }
        /// <summary>
        /// Backs the thumbnail list; LoadThumbnails clears it and refills it for each folder
        /// selection.
        /// </summary>
        private ObservableCollection<ThumbnailView> thumbList = new ObservableCollection<ThumbnailView>();
        /// <summary>
        /// Cleared and refilled by LoadEXIF for each shown image; the constructor groups its
        /// default view.
        /// </summary>
        private ObservableCollection<EXIFItem> exifList = new ObservableCollection<EXIFItem>();

        ArrayList Banners = new ArrayList();
        string Link;
        /// <summary>
        /// Folder is set by tree selection and read by LoadThumbnails; ImagePath is set by
        /// ShowImage and read by LoadEXIF only when its timer fires, so rapid clicks still list the
        /// tags of the latest image.
        /// </summary>
        string Folder, ImagePath;
        int TotalThumbnails, ThumbnailsLoaded;

        public MainWindow()
        {
            InitializeComponent();
            Thumbnails.DataContext = thumbList;
            lstEXIF.DataContext = exifList;

            // Grouping is added to the collection's default view by each item's Group value, so
            // tags from one metadata group appear together.
            ICollectionView groups = CollectionViewSource.GetDefaultView(exifList);
            groups.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            // Stays hidden until ShowImage displays the first image.
            PreviewGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds the root nodes in a fixed order: Desktop, My Documents, My Pictures, then one
        /// node per logical drive. The last statement selects the node at index 2, My Pictures,
        /// which fires tvFolders_SelectedItemChanged and so loads thumbnails at startup.
        /// </summary>
        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            LoadBanner();

            DesktopImg = new BitmapImage(new Uri("/EXIFSpy;component/Images/desktop.png", UriKind.Relative));
            DiskImg = new BitmapImage(new Uri("/EXIFSpy;component/Images/disk.png", UriKind.Relative));
            FolderImg = new BitmapImage(new Uri("/EXIFSpy;component/Images/folder.png", UriKind.Relative));
            MyDocsImg = new BitmapImage(new Uri("/EXIFSpy;component/Images/mydocs.png", UriKind.Relative));
            MyPicsImg = new BitmapImage(new Uri("/EXIFSpy;component/Images/mypics.png", UriKind.Relative));

            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            Image img = new Image { Width = 16, Height = 16 };
            img.Source = DesktopImg;
            TextBlock txt = new TextBlock();
            txt.Text = "Desktop";
            txt.Margin = new Thickness(5, 0, 0, 0);
            stackPanel.Children.Add(img);
            stackPanel.Children.Add(txt);

            TreeViewItem tvi = new TreeViewItem();
            tvi.Header = stackPanel;
            tvi.Tag = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A placeholder child makes the node show an expander; folder_Expanded recognises it
            // and swaps in the real subfolders.
            tvi.Items.Add("emptyNode");
            tvi.Expanded += new RoutedEventHandler(folder_Expanded);
            tvFolders.Items.Add(tvi);

            StackPanel stackPanel2 = new StackPanel();
            stackPanel2.Orientation = Orientation.Horizontal;
            Image img2 = new Image { Width = 16, Height = 16 };
            img2.Source = MyDocsImg;
            TextBlock txt2 = new TextBlock();
            txt2.Text = "My Documents";
            txt2.Margin = new Thickness(5, 0, 0, 0);
            stackPanel2.Children.Add(img2);
            stackPanel2.Children.Add(txt2);

            TreeViewItem tvi2 = new TreeViewItem();
            tvi2.Header = stackPanel2;
            tvi2.Tag = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            tvi2.Items.Add("emptyNode");
            tvi2.Expanded += new RoutedEventHandler(folder_Expanded);
            tvFolders.Items.Add(tvi2);

            StackPanel stackPanel3 = new StackPanel();
            stackPanel3.Orientation = Orientation.Horizontal;
            Image img3 = new Image { Width = 16, Height = 16 };
            img3.Source = MyPicsImg;
            TextBlock txt3 = new TextBlock();
            txt3.Text = "My Pictures";
            txt3.Margin = new Thickness(5, 0, 0, 0);
            stackPanel3.Children.Add(img3);
            stackPanel3.Children.Add(txt3);

            TreeViewItem tvi3 = new TreeViewItem();
            tvi3.Header = stackPanel3;
            tvi3.Tag = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            tvi3.Items.Add("emptyNode");
            tvi3.Expanded += new RoutedEventHandler(folder_Expanded);
            tvFolders.Items.Add(tvi3);

            // Drive roots come back as strings such as "C:\", which serve as both label and Tag
            // path.
            foreach (string s in Directory.GetLogicalDrives())
            {
                StackPanel stackPanel4 = new StackPanel();
                stackPanel4.Orientation = Orientation.Horizontal;

                Image img4 = new Image { Width = 16, Height = 16 };
                img4.Source = DiskImg;
                TextBlock txt4 = new TextBlock();
                txt4.Text = s;
                txt4.Margin = new Thickness(5, 0, 0, 0);
                stackPanel4.Children.Add(img4);
                stackPanel4.Children.Add(txt4);

                TreeViewItem item = new TreeViewItem();
                item.Header = stackPanel4;
                item.Tag = s;
                item.FontWeight = FontWeights.Normal;
                item.Items.Add("emptyNode");
                item.Expanded += new RoutedEventHandler(folder_Expanded);
                tvFolders.Items.Add(item);
            }

            ((TreeViewItem)tvFolders.Items[2]).IsSelected = true;
        }

        /// <summary>
        /// Builds a list of five banner names, shows one at random and sets Link for
        /// imgBanner_MouseDown.
        /// </summary>
        private void LoadBanner()
        {
            Banners.Add("PhotoJoiner1.png");

            // Runs for i = 1 to 4, so with the first entry the list holds five names.
            for (int i = 1; i <= 4; i++)
            {
                Banners.Add("uMark" + i.ToString() + ".png");
            }

            Random rnd = new Random();
            // The upper bound of Next is exclusive, so n is 0 to 4 and always a valid index.
            int n = rnd.Next(0, Banners.Count);
            string banner = Banners[n].ToString();
            imgBanner.Source = new BitmapImage(new Uri("/ExifSpy;component/Images/Banners/" + banner, UriKind.Relative));
            // The name's prefix chooses which page Link points at; the query value is the file
            // name without its extension, so each of the five banners yields a distinct value.
            if (banner.StartsWith("PhotoJoiner"))
            {
                Link = string.Format("http://www.joiner-app.example/?o=exifspy-{0}&utm_source=exifspy&utm_medium=app&utm_campaign=exifspy", System.IO.Path.GetFileNameWithoutExtension(banner));
            }
            else
            {
                Link = string.Format("http://www.vendor-site.example/Products/uMark/Default.aspx?o=exifspy-{0}&utm_source=exifspy&utm_medium=app&utm_campaign=exifspy", System.IO.Path.GetFileNameWithoutExtension(banner));
            }
        }

        /// <summary>
        /// Fills a node's children the first time it is expanded, one child per subfolder of the
        /// path in its Tag.
        /// </summary>
        void folder_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;

            // Runs only while the placeholder is the sole child, so later expansions keep the
            // children already loaded.
            if (item.Items.Count == 1 && item.Items[0].ToString() == "emptyNode")
            {
                // The placeholder is removed before listing; if GetDirectories throws, for example
                // on a denied folder, the node is left empty and is never listed again.
                item.Items.Clear();
                try
                {
                    foreach (string s in System.IO.Directory.GetDirectories(item.Tag.ToString()))
                    {
                        StackPanel stackPanel = new StackPanel();
                        stackPanel.Orientation = Orientation.Horizontal;

                        Image img = new Image { Width = 16, Height = 16 };
                        img.Source = FolderImg;
                        TextBlock txt = new TextBlock();
                        // Keeps the text after the last backslash, so "C:\Photos\2019" is labelled
                        // "2019".
                        txt.Text = s.Substring(s.LastIndexOf("\\") + 1);
                        txt.Margin = new Thickness(5, 0, 0, 0);
                        stackPanel.Children.Add(img);
                        stackPanel.Children.Add(txt);

                        TreeViewItem newItem = new TreeViewItem();
                        newItem.Header = stackPanel;
                        newItem.Tag = s;
                        // Each child gets its own placeholder and the same handler, so the tree
                        // fills one level at a time on demand.
                        newItem.Items.Add("emptyNode");
                        newItem.Expanded += new RoutedEventHandler(folder_Expanded);
                        item.Items.Add(newItem);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        private void tvFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem tvi = (TreeViewItem)tvFolders.SelectedItem;
            Folder = tvi.Tag.ToString();
            // A new timer is created per selection and stops itself on its first tick, so
            // LoadThumbnails runs once, 10 ms later, after this event has returned.
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(timerTV_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            timer.Start();
        }

        /// <summary>
        /// Replaces the thumbnail list with the image files in Folder and selects the first one;
        /// any error is reported in a message box.
        /// </summary>
        private void LoadThumbnails()
        {
            try
            {
                Thumbnails.IsEnabled = false;
                thumbList.Clear();

                // Comparison is on the lowercased name, so "IMG.JPG" matches "jpg".
                var mediaFiles = Directory.GetFiles(Folder, "*.*").Where(file => file.ToLower().EndsWith("gif") || file.ToLower().EndsWith("bmp") || file.ToLower().EndsWith("png") || file.ToLower().EndsWith("jpg") || file.ToLower().EndsWith("jpeg") || file.ToLower().EndsWith("tif") || file.ToLower().EndsWith("tiff")).ToList();
                TotalThumbnails = mediaFiles.Count();
                ThumbnailsLoaded = 0;
                foreach (string file in mediaFiles)
                {
                    // Creating a ThumbnailView does not decode the image; decoding waits until the
                    // list first reads its Thumbnail property.
                    thumbList.Add(new ThumbnailView(file));
                }

                // Selecting index 0 fires Thumbnails_SelectionChanged and so previews the first
                // image; an empty folder leaves the preview and tag list unchanged.
                if (Thumbnails.Items.Count > 0)
                {
                    Thumbnails.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "EXIF Spy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Thumbnails.IsEnabled = true;
            }

        }

        /// <summary>
        /// Shows the image at once and defers the slower tag listing to a one-shot 50 ms timer.
        /// </summary>
        private void ShowImage(string ImgPath)
        {
            PreviewGrid.Visibility = Visibility.Visible;
            Uri uri = new Uri(ImgPath);
            BitmapImage bi = new BitmapImage(uri);
            imgPreview.Source = bi;
            // Must be stored before the timer starts, because LoadEXIF reads the field rather than
            // receiving the path.
            ImagePath = ImgPath;
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            timer.Start();
        }

        /// <summary>
        /// Stopping the sender first ensures the tick handler runs once per timer.
        /// </summary>
        private void timerTV_Tick(object sender, EventArgs e)
        {
            ((System.Windows.Threading.DispatcherTimer)sender).Stop();
            LoadThumbnails();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            ((System.Windows.Threading.DispatcherTimer)sender).Stop();
            LoadEXIF();
        }

        /// <summary>
        /// Runs the tool on ImagePath and turns each tab-separated output line into an EXIFItem in
        /// exifList.
        /// </summary>
        private void LoadEXIF()
        {
            // The path is wrapped in quotes so a path containing spaces reaches the tool as one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("exif.x", string.Format("-t -g -G -D -q \"{0}\"", ImagePath));
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            // Redirecting standard output and error requires UseShellExecute to be false.
            start.UseShellExecute = false;
            exifList.Clear();

            using (Process exif = Process.Start(start))
            using (StreamReader reader = exif.StandardOutput)
            {
                // Standard error is drained in the background, so a full error pipe can't stall the tool.
                exif.BeginErrorReadLine();
                // Reading happens on the UI thread, which waits until the tool closes its output.
                while (!reader.EndOfStream)
                {
                    // For example, "EXIF\t0x0110\tModel\tX100" becomes an item with group "EXIF",
                    // ID "0x0110", name "Model" and value "X100".
                    string[] item = reader.ReadLine().Split('\t');
                    // A tag line holds four tab-separated columns: group, tag ID, tag name, value.
                    // Shorter lines, lines whose group is "ExifTool" and tags whose value mentions
                    // binary data are left out of the list.
                    if (item.Length >= 4 && item[0] != "ExifTool" && !item[3].Contains("Binary data"))
                    {
                        EXIFItem exifItem = new EXIFItem();
                        exifItem.Group = item[0];
                        exifItem.TagID = item[1];
                        exifItem.TagName = item[2];
                        exifItem.TagValue = item[3];

                        exifList.Add(exifItem);
                    }
                }
            }

            // Revealed only after the listing finishes; an exception from the tool start skips
            // this line.
            brdPlus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// SelectedIndex is -1 while the list is cleared or empty, and that case is ignored.
        /// </summary>
        private void Thumbnails_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Thumbnails.SelectedIndex > -1)
            {
                ShowImage(((ThumbnailView)Thumbnails.Items[Thumbnails.SelectedIndex]).MediaUrl);
            }
        }

        private void Link_Clicked(object sender, EventArgs e)
        {
            // Hands the hyperlink's address to the shell, which opens it in the default handler.
            Process.Start(((Hyperlink)sender).NavigateUri.ToString());
        }

        private void imgBanner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(Link);
        }
    }

    /// <summary>
    /// One row of the tag list, holding the four columns of one tool output line.
    /// </summary>
    public class EXIFItem : INotifyPropertyChanged
    {
        private string _Group;
        private string _TagID;
        private string _TagName;
        private string _TagValue;

        /// <summary>
        /// The setters raise no PropertyChanged, so LoadEXIF fills every value before adding the
        /// item to the list.
        /// </summary>
        public string Group { get { return _Group; } set { _Group = value; } }
        public string TagID { get { return _TagID; } set { _TagID = value; } }
        public string TagName { get { return _TagName; } set { _TagName = value; } }
        public string TagValue { get { return _TagValue; } set { _TagValue = value; } }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Wraps one image path and supplies a small bitmap for it on demand.
    /// </summary>
    public class ThumbnailView : INotifyPropertyChanged
    {
        public ThumbnailView(string mediaUrl)
        {
            MediaUrl = mediaUrl;
        }

        public string MediaUrl { get; private set; }
        public bool IsFailed { get; private set; }

        private BitmapSource _thumbnail;
        /// <summary>
        /// Decodes on first read and caches the result; a null result is not cached, so the next
        /// read decodes again.
        /// </summary>
        public BitmapSource Thumbnail
        {
            get
            {
                if (_thumbnail == null && !IsFailed)
                {
                    _thumbnail = GetThumbnail();
                }
                return _thumbnail;
            }
        }

        /// <summary>
        /// Starts as Normal and changes only when the image carries an orientation tag.
        /// </summary>
        private ExifOrientations orientation = ExifOrientations.Normal;


        /// <summary>
        /// Drops the cached bitmap; a later read of Thumbnail decodes it again.
        /// </summary>
        public void Dispose()
        {
            _thumbnail = null;
        }

        /// <summary>
        /// Returns the embedded thumbnail turned by the orientation tag, or else a 100-pixel-high
        /// decode of the full image; any exception gives whatever had been built so far, usually
        /// null.
        /// </summary>
        private BitmapSource GetThumbnail()
        {
            BitmapSource retvalue = null;
            BitmapMetadata metadata = null;
            double rotationAngle = 0;

            try
            {
                // DelayCreation postpones decoding, so asking for the embedded thumbnail and
                // metadata avoids a full decode.
                BitmapFrame bFrame = BitmapFrame.Create(new Uri(MediaUrl), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);

                if (bFrame.Thumbnail == null)
                {
                    BitmapImage bi = new BitmapImage();

                    bi.BeginInit();
                    // 100 matches the Height of the Image in the thumbnail template, so the
                    // fallback decodes at display size instead of full resolution. Set inside
                    // BeginInit, as BitmapImage ignores changes outside it.
                    bi.DecodePixelHeight = 100;
                    bi.UriSource = new Uri(MediaUrl);
                    bi.CacheOption = BitmapCacheOption.None;
                    bi.CreateOptions = BitmapCreateOptions.DelayCreation;
                    bi.EndInit();

                    // A frozen bitmap cannot change afterwards and can be used from threads other
                    // than the one that created it.
                    if (bi.CanFreeze)
                    {
                        bi.Freeze();
                    }

                    retvalue = bi;
                }
                else
                {
                    // Metadata is read only in this branch, so the fallback bitmap is never
                    // rotated.
                    metadata = bFrame.Metadata as BitmapMetadata;
                    retvalue = bFrame.Thumbnail;
                }

                if (metadata != null && retvalue != null)
                {
                    // Tag 274 is the EXIF orientation tag in the first image directory of the APP1
                    // segment.
                    if (metadata.GetQuery(@"/app1/ifd/{ushort=274}") != null)
                    {
                        // The tag's number is parsed as the enum, so a stored 6 becomes Rotate270
                        // and the switch below sets 90 degrees.
                        orientation = (ExifOrientations)Enum.Parse(typeof(ExifOrientations), metadata.GetQuery(@"/app1/ifd/{ushort=274}").ToString());
                    }

                    switch (orientation)
                    {
                        case ExifOrientations.Rotate90:
                            rotationAngle = -90;
                            break;
                        case ExifOrientations.Rotate180:
                            rotationAngle = 180;
                            break;
                        case ExifOrientations.Rotate270:
                            rotationAngle = 90;
                            break;
                    }

                    if (rotationAngle != 0)
                    {
                        // The clone is used as the source of the rotated bitmap, which is frozen
                        // like the fallback.
                        retvalue = new TransformedBitmap(retvalue.Clone(), new RotateTransform(rotationAngle));
                        retvalue.Freeze();
                    }
                }
            }
            catch (Exception)
            {

            }
            return retvalue;
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Values match the numbers the EXIF orientation tag stores; GetThumbnail rotates only for
    /// Rotate90, Rotate180 and Rotate270 and ignores the flip cases.
    /// </summary>
    public enum ExifOrientations
    {
        None = 0,
        /// <summary>
        /// Normal orientation
        /// </summary>
        Normal = 1,
        /// <summary>
        /// Image has been flipped back-to-front
        /// </summary>
        HorizontalFlip = 2,
        /// <summary>
        /// Image is upside-down
        /// </summary>
        Rotate180 = 3,
        /// <summary>
        /// Image has been flipped vertically
        /// </summary>
        VerticalFlip = 4,
        /// <summary>
        /// Image has been flipped vertically and rotated 90 degrees anticlockwise
        /// </summary>
        Transpose = 5,
        /// <summary>
        /// Image has been rotated 90 degrees anticlockwise
        /// </summary>
        Rotate270 = 6,
        /// <summary>
        /// Image has been flipped horizontally and rotated 90 degrees anticlockwise
        /// </summary>
        Transverse = 7,
        /// <summary>
        /// Image has been rotated 90 degrees clockwise
        /// </summary>
        Rotate90 = 8
    }
}
