/*
 * Shows plots drawn by an embedded R engine as images, one tab each, with every tab's Tag holding
 * the PictureBox that displays it. RefreshGraphic asks R for the current device, copies it with
 * dev.copy into a temporary PNG of ww by hh pixels, loads that into the newest tab whose box is
 * not "locked", and then restores the device. The overload that takes a count walks back through
 * several devices and fills one tab per device. NewPlot either prepares an empty tab or loads a
 * file into one and locks it. PlotNr numbers the tab captions, and once Clean sets CleanButtonHit,
 * every later refresh returns at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

namespace RWizard
{
    public partial class RGraphicWindow : UserControl
    {
        /// <summary>
        /// Callers can hand a plot file path to AddNewPlotDelegate; the constructor binds it to
        /// NewPlot(string), the only overload that matches this signature.
        /// </summary>
        public delegate void AddNewPlot(string File);
        public AddNewPlot AddNewPlotDelegate;
        ContextMenu EditCM = new ContextMenu();
        public ToolStripButton toolStripButtonCloseOne = new ToolStripButton(); 
        public ToolStripButton toolStripButtonCloseAll = new ToolStripButton();
        public RWizardEngine Engine;
        /// <summary>
        /// Number used in the caption "PlotN" of the next new tab; it is raised for each new tab,
        /// lowered when a refresh drops a blank tab, and set back to 1 whenever no tabs remain.
        /// </summary>
        private int PlotNr = 1; 
        /// <summary>
        /// Pixel width and height passed to png in dev.copy; both stay 1000 until setProportion
        /// reads the real device size.
        /// </summary>
        private int ww = 1000;
        private int hh = 1000;

        public RGraphicWindow()
        {
            InitializeComponent();

            toolStripButtonCloseOne.DisplayStyle = ToolStripItemDisplayStyle.Image;
            toolStripButtonCloseOne.Enabled = false;
            // The icon is read from the application's startup folder, and the Bitmap constructor
            // throws if the file is missing, so the control cannot be built without both icons.
            toolStripButtonCloseOne.Image = (Image)new System.Drawing.Bitmap(Application.StartupPath
                        + "/CloseOne24.png");
            toolStripButtonCloseOne.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonCloseOne.Name = "toolStripButtonCloseOne";
            toolStripButtonCloseOne.Size = new System.Drawing.Size(23, 22);
            toolStripButtonCloseOne.Text = "Close current RWindow";
            toolStripButtonCloseOne.ToolTipText = "Close current RWindow";
            toolStripButtonCloseOne.Click += new System.EventHandler(this.toolStripButtonCloseOne_Click);
            // These two buttons are added after the designer's items, so they appear after the
            // Clean button on the strip.
            toolStrip3.Items.Add(toolStripButtonCloseOne);

            toolStripButtonCloseAll.DisplayStyle = ToolStripItemDisplayStyle.Image;
            toolStripButtonCloseAll.Enabled = false;
            toolStripButtonCloseAll.Image = (Image)new System.Drawing.Bitmap(Application.StartupPath 
                        + "/CloseAll24.png");
            toolStripButtonCloseAll.ImageTransparentColor = System.Drawing.Color.Magenta;
            toolStripButtonCloseAll.Name = "toolStripButtonCloseAll";
            toolStripButtonCloseAll.Size = new System.Drawing.Size(23, 22);
            toolStripButtonCloseAll.Text = "Close all RWindows";
            toolStripButtonCloseAll.ToolTipText = "Close all RWindows";
            toolStripButtonCloseAll.Click += new System.EventHandler(this.toolStripButtonCloseAll_Click);
            toolStrip3.Items.Add(toolStripButtonCloseAll);



            // The method group resolves to NewPlot(string), because that overload matches
            // AddNewPlot.
            AddNewPlotDelegate = NewPlot;
            EditCM.MenuItems.Add("Close graphic", new EventHandler(EditCM_Close));
            this.tabControlGraphics.ContextMenu = EditCM;
        }

        private void toolStripButtonCloseOne_Click(object sender, EventArgs e)
        {
            // Closes only R's active graphics device; the tabs here stay as they are, and the
            // engine then gets this panel through GetRGraphicsWindow.
            Engine.EvaluateIntern2("dev.off()");
            RWizardEngine.GetRGraphicsWindow(this);
        }

        private void toolStripButtonCloseAll_Click(object sender, EventArgs e)
        {
            // graphics.off closes every open R graphics device, not just the current one.
            Engine.EvaluateIntern2("graphics.off()");
            RWizardEngine.GetRGraphicsWindow(this);
        }

        private void EditCM_Close(object sender, EventArgs e)
        {
            // Acts on the selected tab, which a right-click selects first through
            // tabControlGraphics_MouseDown; nothing happens when no tab exists.
            if (tabControlGraphics.SelectedTab == null) return;

            tabControlGraphics.TabPages.Remove(tabControlGraphics.SelectedTab);

            // When the last tab goes, numbering restarts at Plot1 and the buttons are disabled.
            if(tabControlGraphics.TabPages.Count==0) 
            {
                PlotNr = 1;
                EnableButtons(false);
            }
        }

        /// <summary>
        /// Returns true only when a tab is selected and its PictureBox has no image yet. With no
        /// tabs it returns false, so NewPlot will create one. It relies on every tab's Tag being a
        /// PictureBox.
        /// </summary>
        public bool CurrentPlotIsEmpty()
        {
            if (tabControlGraphics.SelectedTab == null) return false;
            TabPage Page = tabControlGraphics.SelectedTab;
            PictureBox pb = (PictureBox)Page.Tag;
            if (pb.BackgroundImage == null) return true;
            return false;
        }

        /// <summary>
        /// An empty selected tab is reused instead of stacking blank tabs. For example, with Plot1
        /// holding an image and Plot2 empty and selected, a call does nothing and PlotNr stays 3.
        /// </summary>
        public void NewPlot()
        {
            if (CurrentPlotIsEmpty()) return;
            TabPage Page = new TabPage("Plot" + PlotNr.ToString());
            Page.BackColor = System.Drawing.Color.White;
            PlotNr++;
            PictureBox pb = new PictureBox();
            pb.BackColor = Color.Transparent;
            pb.Parent = Page;
            pb.Dock = DockStyle.Fill;
            pb.BackgroundImageLayout = ImageLayout.Zoom;
            pb.BackgroundImage = null;
            // The tab's Tag holds its PictureBox so other methods reach it directly; the box's own
            // Tag is separate and carries the "locked" mark.
            Page.Tag = pb; 

            tabControlGraphics.TabPages.Add(Page);
            tabControlGraphics.SelectedTab = Page;
            EnableButtons(true);
        }

        /// <summary>
        /// A zero-length file is ignored before any tab is touched, and a missing file makes
        /// fi.Length throw.
        /// </summary>
        public void NewPlot(string File)
        {
            if (File.Contains("Burkina"))
            {
                Console.WriteLine("Stop");
            }
            
            FileInfo fi = new FileInfo(File);
            if (fi.Length == 0) return;
            PictureBox pb = null;
         
            
            // The file fills the selected tab if that tab is still empty; otherwise it gets a new
            // tab, which becomes selected.
            if (!CurrentPlotIsEmpty())
            {
                TabPage Page = new TabPage("Plot" + PlotNr.ToString());
                Page.BackColor = System.Drawing.Color.White;
                PlotNr++;
                pb = new PictureBox();
                pb.BackColor = Color.Transparent;
                pb.Parent = Page;
                pb.Dock = DockStyle.Fill;
                pb.BackgroundImageLayout = ImageLayout.Zoom;

                Page.Tag = pb; 
 
                tabControlGraphics.TabPages.Add(Page);
                tabControlGraphics.SelectedTab = Page;
            }
            else
            {
                TabPage Page = tabControlGraphics.SelectedTab;
                pb = (PictureBox)Page.Tag;
            }
 
            string file = File;
            file = file.Replace('\\', '/');   
            
           
            using (StreamReader sr = new StreamReader(file))
            {
                try
                {
                    pb.BackgroundImage = (Image)(new System.Drawing.Bitmap(new System.Drawing.Bitmap(sr.BaseStream)));
                    // The "locked" mark makes RefreshGraphic pass over this box when it looks for
                    // a tab to fill, so a loaded file is never overwritten by a device copy. If
                    // decoding or drawing (done here by the copy, not at paint time) fails, only a
                    // message appears and the tab stays empty for the next
                    // call to reuse.
                    pb.Tag = "locked";
                    sr.Close();
                    pb.Invalidate();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                
            }
      
            
            EnableButtons(true);
            
        }

        public void CloseEmptyPlots()
        {
            // The loop runs backwards so that RemoveAt(i) shifts only indices already visited. For
            // example, with tabs 0 and 2 empty among three, it removes 2 and then 0 without
            // skipping any.
            for (int i = tabControlGraphics.TabPages.Count - 1; i > -1; i--)
            {
                TabPage Page = tabControlGraphics.TabPages[i];
                PictureBox pb = (PictureBox)Page.Tag;
                if (pb.BackgroundImage==null)
                {
                    tabControlGraphics.TabPages.RemoveAt(i);
                }
            }

            // Once every tab is gone, numbering and buttons reset just as in EditCM_Close.
            if (tabControlGraphics.TabPages.Count == 0)
            {
                PlotNr = 1;
                EnableButtons(false);
            }

        }

        private void toolStripButtonNewGraphicDevice_Click(object sender, EventArgs e)
        {
            NewPlot();
        }

        /// <summary>
        /// Returns the first installed encoder whose MIME type matches exactly, or null when none
        /// does.
        /// </summary>
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(string mimeType)
        {

            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }


        /// <summary>
        /// Writes the bitmap as JPEG at the given Quality value, which the JPEG encoder reads on a
        /// 0 to 100 scale, passed as its only encoder parameter.
        /// </summary>
        private static void SaveBitmap(System.Drawing.Bitmap Bitmap, long Quality, string Filename)
        {

            // Translate the quality to an encoder parameter.
            ImageCodecInfo JpegEncoder;
            System.Drawing.Imaging.Encoder QualityEncoder;
            EncoderParameters Parameters;
            EncoderParameter Parameter;
            JpegEncoder = GetEncoderInfo("image/jpeg");
            QualityEncoder = System.Drawing.Imaging.Encoder.Quality;
            Parameters = new EncoderParameters(1);             
            Parameter = new EncoderParameter(QualityEncoder, Quality);            
            Parameters.Param[0] = Parameter;            
            Bitmap.Save(Filename, JpegEncoder, Parameters);
        }

        /// <summary>
        /// Saves with the given codec and parameters. Only if that throws is the image copied into a
        /// new Bitmap, the original disposed, and the copy saved with the codec. Through ref, the
        /// caller's variable then points to the copy.
        /// </summary>
        private void SaveBMP(ref Image bmp, string FileName, ImageCodecInfo Codec, EncoderParameters Parameters)
        {
            try
            {
                bmp.Save(FileName, Codec, Parameters);
            }
            catch
            {
              Bitmap g = new Bitmap(bmp);
              bmp.Dispose();
              g.Save(FileName, Codec, Parameters);
              bmp = g;           
            }
        }

        private void toolStripButtonSaveGraphicAs_Click(object sender, EventArgs e)
        {
            string file = Helper.DoSaveFileDialog("", "(*.jpg)|*.jpg", "");
            // An empty string from the dialog means nothing was chosen, so nothing is written.
            if (file == "") return;
            // The engine's file watcher is switched off while the file is written and switched
            // back on at the end, also after a caught error.
            Engine.ActivateFileSystemWatcher(false);

            ImageCodecInfo JpegCodec = ImageUtils.GetEncoder(ImageFormat.Jpeg);
            System.Drawing.Imaging.Encoder QualityParam = System.Drawing.Imaging.Encoder.Quality;
            EncoderParameters qualityParams = new EncoderParameters(1);
            // The value is a long because the Quality parameter is passed as a 64-bit number; 100
            // is the top of its 0 to 100 scale.
            EncoderParameter jpgQualityParam = new EncoderParameter(QualityParam, 100L);
            qualityParams.Param[0] = jpgQualityParam;

            try
            {
                PictureBox pb = (PictureBox)tabControlGraphics.SelectedTab.Tag;
                // Saves a clone, so SaveBMP may dispose its argument without harming the image
                // still shown in the box.
                Image bmp = (Image)pb.BackgroundImage.Clone();
                SaveBMP(ref bmp, file, JpegCodec, qualityParams);
                MessageBox.Show("Image saved");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Engine.ActivateFileSystemWatcher(true);
        }

        private void toolStripButtonRefrewhGraphic_Click(object sender, EventArgs e)
        {
            RefreshGraphic();
        }

        public void setProportion()
        {
            // dev.size in pixels returns the current device's width and height; the first two
            // answer strings are parsed in that order and used by later dev.copy calls.
            List<string> answer = Engine.EvaluateIntern("dev.size(units = \"px\")");
            ww = int.Parse(answer[0]);
            hh = int.Parse(answer[1]);
        }
        public  void RefreshGraphic()
        {
            // After Clean has been used, no device is copied at all.
            if (CleanButtonHit) return;
            try
            {
                // The current device number is kept because dev.copy makes the new PNG device
                // current and dev.off then leaves R on some other device; the dev.set near the end
                // restores it.
                List<string> answer = Engine.EvaluateIntern("dev.cur()");
            
                int curr_dev = int.Parse(answer[0]);

                string output_file = Path.Combine(ProgramProperties.AppDataPath, "plot1.png");
                // A random file name gives each refresh a fresh file; any file already at that
                // path is deleted first, and delete errors are ignored.
                output_file = Path.Combine(ProgramProperties.AppDataPath, Path.GetRandomFileName() + ".png");
                output_file = output_file.Replace('\\', '/');

                if (File.Exists(output_file))
                {
                    try
                    {
                        File.Delete(output_file);
                    }
                    catch (Exception ex)
                    {
                    }
                }

             
                // The point size defaults to 25. A Pointsize.dat file in the work folder overrides
                // it for one copy only, because the file is deleted after a good parse. If the
                // file holds "12", this copy uses pointsize=12 and the next one uses 25 again. A
                // parse error shows a message and keeps 25.
                int PtSize = 25;
                if (System.IO.File.Exists(ProgramProperties.Workfolder + "/Pointsize.dat"))
                {
                    string content = Helper.ReadTextFile(ProgramProperties.Workfolder + "/Pointsize.dat");
                    try
                    {
                        PtSize = int.Parse(content);
                        File.Delete(ProgramProperties.Workfolder + "/Pointsize.dat");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }

                }
                bool empty_Copy = false;
              
                answer = Engine.EvaluateIntern("dev.copy(png,\"" + output_file + "\", width=" + ww + ", height=" + hh + ",pointsize="+PtSize.ToString()+")");
                
                // If R reports an invalid graphics state, the copy is tried again without a point
                // size, and the case is remembered.
                if (answer[0].Contains("invalid graphics state"))
                {
                    empty_Copy = true;
                    answer = Engine.EvaluateIntern("dev.copy(png,\"" + output_file + "\", width=" + ww + ", height=" + hh + ")");
                }

                // Closing the PNG device is what writes the file to disk.
                answer = Engine.EvaluateIntern("dev.off()");

                // In the retry case the picture is read from a copy made under another random
                // name.
                if (empty_Copy)
                {
                    string tmp = output_file;
                    output_file = Path.Combine(ProgramProperties.AppDataPath, Path.GetRandomFileName() + ".png");
                                      
                    File.Copy(tmp, output_file);
                    
                }
                using (StreamReader sr = new StreamReader(output_file))
                {
                    
                    TabPage Page = null;
                    PictureBox pb = null;
                    int ht = 1;
                    // The search starts at the last tab and steps back past boxes marked "locked".
                    // For example, with Plot1 plain and Plot2 and Plot3 locked, ht goes from 1 to
                    // 3 and Plot1 is filled. If every tab is locked, the method returns without
                    // loading.
                    Page = tabControlGraphics.TabPages[tabControlGraphics.TabPages.Count-ht];
                    pb = (PictureBox)Page.Tag;

                    Object tg = pb.Tag;
                    string stg = "";
                    if (tg!=null)
                       stg = tg.ToString();
                 
                    while (stg == "locked")
                    {
                        ht++;
                        if (ht > tabControlGraphics.TabPages.Count) return;
                        Page = tabControlGraphics.TabPages[tabControlGraphics.TabPages.Count - ht];
                        pb = (PictureBox)Page.Tag;
                        tg = pb.Tag;
                        stg = (tg != null) ? tg.ToString() : "";
                    }
          
                    Bitmap b = new Bitmap(sr.BaseStream);
                    sr.Close();
                    // A copy that is not all white replaces the image in the chosen tab.
                    if (BitmapIsValid(b))
                    {
                        pb.BackgroundImage = (Image)b;                       
                        pb.Invalidate();
                        Page.Show(); 
                    }
                    else // Delete the chosen plot, only if empty!
                    {
                        // A blank copy is dropped. The chosen tab is then removed and PlotNr lowered
                        // only when the chosen box has no image or its image is blank too, so a
                        // real plot is kept.
                        Bitmap br = null;                        
                        if (pb.BackgroundImage!=null)
                            br = new Bitmap(pb.BackgroundImage);
                        if ((br==null)||(!BitmapIsValid(br)))
                        {
                            tabControlGraphics.TabPages.Remove(Page);
                            tabControlGraphics.SelectedIndex = tabControlGraphics.TabPages.Count - 1; 
                            PlotNr--;
                        }
                    }
                }               
               
                // Puts R back on the device that was current before the copy.
                answer = Engine.EvaluateIntern("dev.set(" + curr_dev + ")");
                try
                {
                    // The temporary file is deleted afterwards. Any failure in the whole method is
                    // swallowed, so a failed refresh leaves the tabs unchanged without a message.
                    File.Delete(output_file);
                }
                catch (Exception ex)
                {
                }
     
            }
            catch (Exception ex)
            {
            }           
        }

        /// <summary>
        /// Copies nGr devices into tabs, from the oldest to the newest. With devices 2, 3 and 4 and
        /// 4 current, calling this with 3 pushes 4, 3 and 2 while stepping back with dev.prev, and
        /// pops 2, which is now current. It copies 2, then sets 3 and adds a tab; copies 3, then
        /// sets 4 and adds a tab; copies 4; and finally sets 4 again.
        /// </summary>
        public void RefreshGraphic(int nGr)
        {
            Stack<int> Devs = new Stack<int>();
            if (CleanButtonHit) return;
            try
            {
                List<string> answer = Engine.EvaluateIntern("dev.cur()");
                int curr_dev = int.Parse(answer[0]);
                Devs.Push(curr_dev); 
                int startnr = 0; 
                for (int i = 0; i < nGr-1; i++)
                {
                    List<string> wrong = Engine.EvaluateIntern("dev.set(dev.prev())");
                    int nn = int.Parse(wrong[0]);
                    startnr = nn;
                    Devs.Push(nn);

                }
                Devs.Pop();

                for (int i = 0; i < nGr; i++)
                {
                    // One fixed file name is reused on every pass and deleted both before and
                    // after each copy.
                    string output_file = Path.Combine(ProgramProperties.AppDataPath, "plot1.png");
                    output_file = output_file.Replace('\\', '/');

                    if (File.Exists(output_file))
                    {
                        try
                        {
                            File.Delete(output_file);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    int PtSize = 25;
                    if (System.IO.File.Exists(ProgramProperties.Workfolder + "/Pointsize.dat"))
                    {
                        string content = Helper.ReadTextFile(ProgramProperties.Workfolder + "/Pointsize.dat");
                        try
                        {
                            PtSize = int.Parse(content);
                            File.Delete(ProgramProperties.Workfolder + "/Pointsize.dat");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }

                    }
  

                    answer = Engine.EvaluateIntern("dev.copy(png,\"" + output_file + "\", width=" + ww + ", height=" + hh + ",pointsize="+PtSize.ToString()+")");                    
                    answer = Engine.EvaluateIntern("dev.off()");

                    using (StreamReader sr = new StreamReader(output_file))
                    {

                        TabPage Page = null;
                        PictureBox pb = null;
                      
                        // Here the copy always goes into the last tab, and the "locked" mark is
                        // not checked.
                        Page = tabControlGraphics.TabPages[tabControlGraphics.TabPages.Count - 1];
                        pb = (PictureBox)Page.Tag;


                        Bitmap b = new Bitmap(sr.BaseStream);
                        sr.Close();
                        if (BitmapIsValid(b))
                        {
                            pb.BackgroundImage = (Image)b;
                            pb.Invalidate();
                            Page.Show();
                        }
                        else // Delete the last plot, only if empty!
                        {
                            // For a blank copy, the last tab is removed only if it already held an
                            // image that is also blank; a tab without any image stays.
                            Bitmap br = null;
                            if (pb.BackgroundImage != null)
                                br = new Bitmap(pb.BackgroundImage);
                            if (br != null)
                            {
                                if ((br == null) || (!BitmapIsValid(br)))
                                {
                                    tabControlGraphics.TabPages.RemoveAt(tabControlGraphics.TabPages.Count - 1);
                                    tabControlGraphics.SelectedIndex = tabControlGraphics.TabPages.Count - 1;
                                    PlotNr--;
                                }
                            }
                        }
                    }

                    // After each copy, the next device toward the original one becomes current,
                    // and NewPlot prepares a tab for it; NewPlot adds nothing if the selected tab
                    // is still empty.
                    if (Devs.Count > 0)
                    {
                        int devnr = Devs.Pop();
                        List<string> wrong = Engine.EvaluateIntern("dev.set("+devnr.ToString()+")");
                        NewPlot();
                    }

                    try
                    {
                        File.Delete(output_file);
                    }
                    catch (Exception ex)
                    {
                    }

                }
          

                answer = Engine.EvaluateIntern("dev.set(" + curr_dev + ")");

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Scans column by column and returns true at the first pixel whose Color.Name is not
        /// "ffffffff", which is opaque white. An all-white image visits every pixel; at 1000 by
        /// 1000 pixels that is a million GetPixel calls before it returns false.
        /// </summary>
        private bool BitmapIsValid(Bitmap BM)
        {
            for (int i = 0; i < BM.Width ; i++)
            {
                for (int j = 0; j < BM.Height ; j++)
                {
                    if (BM.GetPixel(i, j).Name != "ffffffff") return true;
                }
            }
            return false;
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void toolStripButtonClean_Click(object sender, EventArgs e)
        {
           Clean();
        }
        /// <summary>
        /// Set by Clean and never reset anywhere in this class, so both RefreshGraphic overloads
        /// return at once from then on.
        /// </summary>
        public bool CleanButtonHit = false;

        /// <summary>
        /// Removes every tab but leaves R's devices open, unlike the close-all button, which calls
        /// graphics.off.
        /// </summary>
        public void Clean()
        {
            tabControlGraphics.TabPages.Clear();
            PlotNr = 1;
            CleanButtonHit = true;
            EnableButtons(false);
        }

        /// <summary>
        /// Toggles only the three designer buttons; the two buttons made in the constructor are not
        /// changed here.
        /// </summary>
        public void EnableButtons(bool Enabled)
            {
                toolStripButtonClean.Enabled = Enabled;
                toolStripButtonSaveGraphicAs.Enabled = Enabled;
                toolStripButtonCloseCurrent.Enabled = Enabled;
            }

        private void toolStripButtonCloseCurrent_Click(object sender, EventArgs e)
        {
            EditCM_Close(sender, e);
        }

        private void tabControlGraphics_MouseDown(object sender, MouseEventArgs e)
        {
            // A right-click selects the tab under the cursor, so the context menu's "Close
            // graphic" closes the clicked tab rather than the one selected before.
            if (e.Button == MouseButtons.Right)
            {
                for (int i = 0; i < this.tabControlGraphics.TabCount; i++)
                {
                    if (this.tabControlGraphics.GetTabRect(i).Contains(e.Location))
                    {
                     
                        this.tabControlGraphics.SelectedTab = tabControlGraphics.TabPages[i];
                    }
                }   
            }
        }
    }
}
