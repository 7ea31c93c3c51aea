namespace BriroLio
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() 
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnFolder = new System.Windows.Forms.Button();
            this.imgList = new System.Windows.Forms.ImageList(this.components);
            this.btnRecErase = new System.Windows.Forms.Button();
            this.btnRecDownload = new System.Windows.Forms.Button();
            this.twRecInfo = new System.Windows.Forms.TreeView();
            this.dlgFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnFolder);
            this.panel1.Controls.Add(this.btnRecErase);
            this.panel1.Controls.Add(this.btnRecDownload);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point(590, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(108, 521);
            this.panel1.TabIndex = 3;
            // 
            // btnFolder
            // 
            this.btnFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnFolder.ImageKey = "Folder";
            this.btnFolder.ImageList = this.imgList;
            this.btnFolder.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnFolder.Location = new System.Drawing.Point(6, 152);
            this.btnFolder.Name = "btnFolder";
            this.btnFolder.Size = new System.Drawing.Size(96, 64);
            this.btnFolder.TabIndex = 2;
            this.btnFolder.Text = "Dest. folder";
            this.btnFolder.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnFolder.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnFolder.UseVisualStyleBackColor = true;
            this.btnFolder.Click += new System.EventHandler(this.btnFolder_Click);
            // 
            // imgList
            // 
            this.imgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgList.ImageStream")));
            this.imgList.TransparentColor = System.Drawing.Color.Transparent;
            this.imgList.Images.SetKeyName(0, "Cable");
            this.imgList.Images.SetKeyName(1, "Device");
            this.imgList.Images.SetKeyName(2, "toolbar_connect 32.png");
            this.imgList.Images.SetKeyName(3, "Disketa");
            this.imgList.Images.SetKeyName(4, "Empty.png");
            this.imgList.Images.SetKeyName(5, "View");
            this.imgList.Images.SetKeyName(6, "Download");
            this.imgList.Images.SetKeyName(7, "TrashFull");
            this.imgList.Images.SetKeyName(8, "Folder");
            this.imgList.Images.SetKeyName(9, "Connection");
            this.imgList.Images.SetKeyName(10, "plug-electricity-icon32.png");
            this.imgList.Images.SetKeyName(11, "NoConnect");
            // 
            // btnRecErase
            // 
            this.btnRecErase.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnRecErase.ImageKey = "TrashFull";
            this.btnRecErase.ImageList = this.imgList;
            this.btnRecErase.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnRecErase.Location = new System.Drawing.Point(6, 82);
            this.btnRecErase.Name = "btnRecErase";
            this.btnRecErase.Size = new System.Drawing.Size(96, 64);
            this.btnRecErase.TabIndex = 1;
            this.btnRecErase.Text = "Erase All";
            this.btnRecErase.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnRecErase.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnRecErase.UseVisualStyleBackColor = true;
            this.btnRecErase.Click += new System.EventHandler(this.btnRecErase_Click);
            // 
            // btnRecDownload
            // 
            this.btnRecDownload.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnRecDownload.ImageKey = "Download";
            this.btnRecDownload.ImageList = this.imgList;
            this.btnRecDownload.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnRecDownload.Location = new System.Drawing.Point(6, 12);
            this.btnRecDownload.Name = "btnRecDownload";
            this.btnRecDownload.Size = new System.Drawing.Size(96, 64);
            this.btnRecDownload.TabIndex = 0;
            this.btnRecDownload.Text = "Download";
            this.btnRecDownload.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnRecDownload.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.btnRecDownload.UseVisualStyleBackColor = true;
            this.btnRecDownload.Click += new System.EventHandler(this.btnRecDownload_Click);
            // 
            // twRecInfo
            // 
            this.twRecInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.twRecInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.twRecInfo.ImageIndex = 0;
            this.twRecInfo.ImageList = this.imgList;
            this.twRecInfo.Location = new System.Drawing.Point(0, 0);
            this.twRecInfo.Name = "twRecInfo";
            this.twRecInfo.SelectedImageIndex = 0;
            this.twRecInfo.Size = new System.Drawing.Size(590, 521);
            this.twRecInfo.TabIndex = 4;
            this.twRecInfo.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.twRecInfo_NodeMouseDoubleClick);
            // 
            // dlgFolder
            // 
            this.dlgFolder.Description = "Select folder for data save:";
            this.dlgFolder.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(698, 521);
            this.Controls.Add(this.twRecInfo);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "Heating unit downloader ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnRecErase;
        private System.Windows.Forms.Button btnRecDownload;
        private System.Windows.Forms.TreeView twRecInfo;
        private System.Windows.Forms.FolderBrowserDialog dlgFolder;
        private System.Windows.Forms.ImageList imgList;
        private System.Windows.Forms.Button btnFolder;
    }
}
