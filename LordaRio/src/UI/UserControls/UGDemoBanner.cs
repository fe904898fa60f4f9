/*
 * Shows a trial banner inside pMain. The banner is rendered as an HTML page in an OutputControl,
 * or as rich text on Server Core, and a hidden LinkLabel holds the same message. InitializeBanner
 * picks colours and text from the controller's DemoMode and sets a first height; the page's resize
 * and load events then make the height follow the rendered content. When ControllerInitialized
 * arrives, a background thread polls a stopwatch, and the controller is asked to start it. Once
 * enough time is counted the close button appears, and clicking it broadcasts CloseDemoBanner.
 * mPublisher must be set before ControllerInitialized, since that case uses it without a null
 * check.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using TA.Common;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Trial banner whose colour depends on the demo mode and whose close button appears after
    /// CloseShowInterval of counted time.
    /// </summary>
    public class UGDemoBanner : UGContainer
    {
        /// <summary>
        /// Compared with the stopwatch's ElapsedMilliseconds in the polling loop, so 30000 means
        /// thirty seconds of counted time.
        /// </summary>
        private const int CloseShowInterval = 30000;   //ms

        /// <summary>
        /// These colours are used for pMain's background and, as RGB parts formatted into
        /// DemoTextStyle, for the HTML page, so the page and the panel match.
        /// </summary>
        private readonly Color _greenDemoColor = Color.FromArgb(34, 177, 76);
        private readonly Color _yellowDemoColor = Color.FromArgb(255, 201, 14);
        private readonly Color _redDemoColor = Color.FromArgb(237, 28, 36);
        /// <summary>
        /// Appended after the style block so that text in the HTML page cannot be selected, because
        /// onselectstart returns false.
        /// </summary>
        private const string NoSelectScript = "\r\n<script type=\"text/javascript\">\r\ndocument.onselectstart= function() {return false;};\r\n</script>";
        /// <summary>
        /// Idle until StartDemoTimer arrives. The UI thread starts and stops it while the polling
        /// thread reads its elapsed time.
        /// </summary>
        private readonly Stopwatch _closeTimer = new Stopwatch();
        /// <summary>
        /// Created in code instead of in InitializeComponent, and filled with content by
        /// InitializeBanner.
        /// </summary>
        private OutputControl _wbDemoText;
        public UGDemoBanner()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the browser is added to pMain, which the
            // designer code creates.
            InitializeBrowser();
            // Stays hidden until the polling thread has counted CloseShowInterval. The hover
            // handlers swap between white and black cross images.
            closeButton.Visible = false;
            closeButton.Image = Images.CrossWhite.ToBitmap();
            closeButton.MouseEnter += closeButton_MouseEnter;
            closeButton.MouseLeave += closeButton_MouseLeave;
            closeButton.Click += closeButton_Click;
        }

        private void InitializeBrowser()
        {

            #region Browser

            _wbDemoText = new OutputControl
            {
                Dock = DockStyle.Fill,
                Location = new System.Drawing.Point(0, 0),
                MinimumSize = new System.Drawing.Size(20, 20),
                Name = "wbDemoText",
                Size = new System.Drawing.Size(695, 115),
                TabIndex = 2,
                TabStop = false
            };

            // Joins the close button and the label that the designer code already put into pMain.
            pMain.Controls.Add(_wbDemoText);

            _wbDemoText.Resize += wbDemoText_Resize;
            _wbDemoText.NavigatingWb += wbDemoText_Navigating;
            _wbDemoText.DocumentCompleted += wbDemoText_DocumentCompleted;

            #endregion

        }

        /// <summary>
        /// On Server Core a fixed height of 130 is used; elsewhere the banner height follows the
        /// rendered page height. Layout errors are swallowed.
        /// </summary>
        void wbDemoText_Resize(object sender, EventArgs e)
        {
            try
            {
                if (!CommonUtils.CheckServerCoreOs())
                {
                    if (_wbDemoText.Document != null && _wbDemoText.Document.Body != null)
                    {
                        // The full scroll height of the page is used, so a page taller than the
                        // banner makes the banner grow. The button is pinned near the top-right
                        // corner: with a pMain width of 137 and a button width of 10, Left becomes
                        // 123.
                        Height = _wbDemoText.Document.Body.ScrollRectangle.Height;
                        closeButton.Left = pMain.Width - closeButton.Width - 4;
                        closeButton.Top = 4;
                    }
                }
                else
                {
                    Height = 130;
                }
            }
            catch
            {
            }
        }
        void wbDemoText_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (_wbDemoText.Document != null && _wbDemoText.Document.Body != null)
            {
                // Body is null until the page has loaded, so the height is applied again here once
                // the document is complete.
                Height = _wbDemoText.Document.Body.ScrollRectangle.Height;
            }
        }
        /// <summary>
        /// Any link other than about:blank opens in the default browser, and navigation inside the
        /// banner is cancelled.
        /// </summary>
        private void wbDemoText_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Assigning DocumentText loads about:blank, so that address has to pass for the
            // banner's own content to appear.
            if (e.Url.AbsoluteUri != "about:blank")
            {
                Process.Start(e.Url.AbsoluteUri);
                e.Cancel = true;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            // A click before any publisher is known does nothing.
            if (mPublisher == null)
                return;

            // The banner does not hide itself here; closing is left to whichever subscriber
            // handles CloseDemoBanner.
            mPublisher.Notify(UGCommand.CloseDemoBanner, null, "");
        }

        private void closeButton_MouseLeave(object sender, EventArgs e)
        {
            // A new bitmap is made from the icon on every hover change.
            closeButton.Image = Images.CrossWhite.ToBitmap();
        }

        private void closeButton_MouseEnter(object sender, EventArgs e)
        {
            closeButton.Image = Images.CrossBlack.ToBitmap();
        }



        /// <summary>
        /// Keeps pMain inside the padding by hand. With padding 6,7,7,1 and a height of 100, pMain
        /// gets height 92 and starts at top 7.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            try
            {
                // Any exception, for example while _wbDemoText is still null, is swallowed, and
                // base.OnResize is then skipped as well.
                pMain.Top = Padding.Top;
                pMain.Left = Padding.Left;
                pMain.Height = Height - Padding.Top - Padding.Bottom;
                pMain.Width = Width - Padding.Left - Padding.Right;
                _wbDemoText.Height = pMain.Height;
                _wbDemoText.Width = pMain.Width;
                base.OnResize(e);
            }
            catch
            {
            }
        }
        /// <summary>
        /// A DemoMode outside the three cases leaves the designer colours and the label text
        /// unchanged, and only the link and height steps run.
        /// </summary>
        public void InitializeBanner(UGController controller)
        {
            
            // A maximum height of 0 means no height limit, so the label wraps within the width and
            // grows downward.
            lDemoText.MaximumSize = new Size(Width-lDemoText.Left-20, 0);
            // The label stays hidden but still sets the banner's height at the end of this method.
            lDemoText.Visible = false;
            // The order URL serves both as a format argument in every message and as the link
            // target below.
            string cloudSiteUrl = ProductManager.OrderUrl;
            switch (controller.DemoMode)
            {
                case UGController.DemoModes.Green:
                    pMain.BackColor = _greenDemoColor;                    
                    lDemoText.ForeColor = Color.White;
                    lDemoText.LinkColor = Color.White;
                    lDemoText.Text = string.Format(DemoBanner.DemoBannerTextGreen, cloudSiteUrl);

                    if (!CommonUtils.CheckServerCoreOs())
                    {
                        _wbDemoText.DocumentText 
                            = string.Format(DemoBanner.DemoTextStyle, _greenDemoColor.R, _greenDemoColor.G, _greenDemoColor.B, "white")
                            + NoSelectScript
                            + string.Format(DemoBanner.DemoBannerTextGreenHtml, cloudSiteUrl);
                    }
                    else
                    {
                        // On Server Core the text goes into a rich text box, and the HTML is
                        // assigned as plain document text only if that fails.
                        if (!_wbDemoText.SetTextRtb(DemoBanner.DemoBannerTextGreenHtml, cloudSiteUrl))
                        {
                            _wbDemoText.DocumentText = string.Format(DemoBanner.DemoBannerTextGreenHtml, cloudSiteUrl);
                        }
                        // The Server Core path uses the named colours Green, Yellow and Red, not
                        // the RGB values given to pMain.
                        _wbDemoText.SetBackColorRtb(Color.Green);
                        _wbDemoText.SetTextColorRtb(Color.White);
                    }

                    break;
                case UGController.DemoModes.Yellow:
                    pMain.BackColor = _yellowDemoColor;                    
                    lDemoText.ForeColor = Color.Black;
                    lDemoText.LinkColor = Color.Black;
                    // Days left in a 365-day period from SignDate. For example, 300 days after
                    // signing this gives 65. The value becomes negative once the period is over.
                    int remainDays = 365 - (DateTime.Now - Program.SignDate).Days;
                    lDemoText.Text = string.Format(DemoBanner.DemoBannerTextYellow, remainDays, cloudSiteUrl);

                    if (!CommonUtils.CheckServerCoreOs())
                    {
                        // The third argument adds a plural suffix: it is empty when remainDays is
                        // 1 and "s" for any other value, so 65 days reads in the plural.
                        _wbDemoText.DocumentText
                            = string.Format(DemoBanner.DemoTextStyle, _yellowDemoColor.R, _yellowDemoColor.G, _yellowDemoColor.B, "black")
                            + NoSelectScript
                            + string.Format(DemoBanner.DemoBannerTextYellowHtml, remainDays, cloudSiteUrl, remainDays == 1 ? "" : "s");
                    }
                    else
                    {
                        string content = string.Format(DemoBanner.DemoBannerTextYellowHtml, remainDays, cloudSiteUrl, remainDays == 1 ? "" : "s");
                        if (!_wbDemoText.SetTextRtb(content, cloudSiteUrl))
                        {
                            _wbDemoText.DocumentText = content;
                        }
                        // In yellow mode only the background of the rich text is set, and the text
                        // colour is left as it is.
                        _wbDemoText.SetBackColorRtb(Color.Yellow);
                    }

                    break;
                case UGController.DemoModes.Red:
                    pMain.BackColor = _redDemoColor;                    
                    lDemoText.ForeColor = Color.White;
                    lDemoText.LinkColor = Color.White;
                    
                    lDemoText.Text = string.Format(DemoBanner.DemoBannerTextRed, cloudSiteUrl);

                    if (!CommonUtils.CheckServerCoreOs())
                    {
                        _wbDemoText.DocumentText
                            = string.Format(DemoBanner.DemoTextStyle, _redDemoColor.R, _redDemoColor.G, _redDemoColor.B, "white")
                            + NoSelectScript
                            + string.Format(DemoBanner.DemoBannerTextRedHtml, cloudSiteUrl);
                    }
                    else
                    {
                        if (!_wbDemoText.SetTextRtb(DemoBanner.DemoBannerTextRedHtml, cloudSiteUrl))
                        {
                            _wbDemoText.DocumentText = string.Format(DemoBanner.DemoBannerTextRedHtml, cloudSiteUrl);
                        }
                        _wbDemoText.SetBackColorRtb(Color.Red);
                        _wbDemoText.SetTextColorRtb(Color.White);
                    }
                    break;
            }

            // Removes the default link, which covers the whole text, so that only the URL
            // occurrences below become clickable.
            lDemoText.Links.Clear();
            // Makes every occurrence of the order URL clickable. Searching again from startIndex +
            // 1 finds overlapping matches too.
            int startIndex = lDemoText.Text.IndexOf(cloudSiteUrl, 0);
            while (startIndex != -1)
            {
                // The URL is stored as the link's data.
                lDemoText.Links.Add(new LinkLabel.Link(startIndex, cloudSiteUrl.Length, cloudSiteUrl));
                startIndex = lDemoText.Text.IndexOf(cloudSiteUrl, startIndex + 1);
            }

            // This takes the auto-sized label's bottom edge, for example top 4 plus height 15
            // gives 19. Later page resize events replace it with the page height.
            Height = lDemoText.Top + lDemoText.Height;
        }

        /// <summary>
        /// Polls once a second until the stopwatch reaches 30 s. The time stops counting while
        /// StopDemoTimer has paused the stopwatch.
        /// </summary>
        private void ThreadProcCloseTimerCheck()
        {
            // Until the stopwatch is started, its elapsed time stays 0, so the loop keeps waiting.
            while (_closeTimer.ElapsedMilliseconds < CloseShowInterval)
            {
                // IsDisposed is read from the background thread, so disposal ends the loop within
                // about a second.
                if (IsDisposed)
                    return;
                
                Thread.Sleep(1000);
            }
            // There is still a window between this check and Invoke in which disposal can make
            // Invoke throw.
            if (IsDisposed)
                return;
            
            
            // Visibility must change on the UI thread, so the lambda is marshalled through Invoke.
            Invoke(new MethodInvoker(() => { closeButton.Visible = true; }));
        }

        /// <summary>
        /// Replaces the base filtering entirely, so the banner reacts to these commands whatever
        /// the target is.
        /// </summary>
        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            switch (command)
            {
                case UGCommand.SetPublisher:
                    // A null obj is ignored. Unlike the base class, an existing publisher is
                    // replaced.
                    if (obj == null) return;
                    mPublisher = (UGController)obj;
                    break;

                case UGCommand.ControllerInitialized:
                    /* demo banner starts timer */
                    var thread = new Thread(ThreadProcCloseTimerCheck)
                    {
                        Name = "ThreadProcCloseTimerCheck",
                        IsBackground = true
                    };
                    // As a background thread, the poller does not keep the process alive at exit.
                    thread.Start();
                    // The polling thread starts first, then the stopwatch is started through the
                    // controller. Until the stopwatch runs the thread keeps waiting.
                    mPublisher.Notify(UGCommand.StartDemoTimer, null, "");
                    break;
                case UGCommand.StartDemoTimer:
                    // Start resumes counting from the time already accumulated; it does not reset
                    // it.
                    _closeTimer.Start();
                    break;
                case UGCommand.StopDemoTimer:
                    _closeTimer.Stop();
                    break;
                default:
                    // Everything else goes through the base filtering. ContainerName is not
                    // changed in this class, so named commands reach the banner only as
                    // "UGContainer".
                    base.Notification(command, obj, toElement);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        #region Component Designer generated code

        /// <summary>
        /// The padding of 6,7,7,1 set here is the one that OnResize applies to pMain by hand.
        /// </summary>
        private void InitializeComponent()
        {
            lDemoText = new LinkLabel();
            closeButton = new PictureBox();
            pMain = new Panel();
            ((ISupportInitialize)(closeButton)).BeginInit();
            pMain.SuspendLayout();
            SuspendLayout();
            // 
            // lDemoText
            // 
            lDemoText.AutoSize = true;
            lDemoText.Font = new Font("Arial", 9F);
            lDemoText.LinkColor = Color.White;
            lDemoText.Location = new Point(3, 4);
            lDemoText.Name = "lDemoText";
            lDemoText.Size = new Size(64, 15);
            lDemoText.TabIndex = 0;
            lDemoText.TabStop = true;
            lDemoText.Text = "linkLabel1";
            lDemoText.VisitedLinkColor = Color.Blue;
            // 
            // closeButton
            // 
            closeButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            closeButton.Location = new Point(123, 0);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(10, 10);
            closeButton.TabIndex = 1;
            closeButton.TabStop = false;
            // 
            // pMain
            // 
            pMain.BackColor = Color.Green;
            pMain.Controls.Add(closeButton);
            pMain.Controls.Add(lDemoText);
            pMain.Dock = DockStyle.Fill;
            pMain.Location = new Point(6, 7);
            pMain.Name = "pMain";
            pMain.Size = new Size(137, 142);
            pMain.TabIndex = 3;
            // 
            // UGDemoBanner
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = SystemColors.ActiveCaption;
            Controls.Add(pMain);
            Name = "UGDemoBanner";
            Padding = new Padding(6, 7, 7, 1);
            ((ISupportInitialize)(closeButton)).EndInit();
            pMain.ResumeLayout(false);
            pMain.PerformLayout();
            ResumeLayout(false);

        }

        /// <summary>
        /// Its AutoSize height decides the first banner height, even though the label is never
        /// shown.
        /// </summary>
        private LinkLabel lDemoText;
        private PictureBox closeButton;
        private Panel pMain;

        #endregion
    }
}
