namespace MelvoVia.Wpf.Forms
{
    partial class ToolbarForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToolbarForm));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newDefaultProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newCustomProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openDefaultProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openCustomProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openForCurrentPageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.currentPageDefaultProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.currentPageCustomProjectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.recentProjectsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.viewProductFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.browserToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chromeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.firefoxToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteCookiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemCopyProject = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.enterLicenseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.recentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelTitle = new System.Windows.Forms.Label();
            this.buttonMelvoVia = new System.Windows.Forms.Button();
            this.buttonDropdown = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newToolStripMenuItem,
            this.openToolStripMenuItem,
            this.openForCurrentPageToolStripMenuItem,
            this.toolStripMenuItem2,
            this.recentProjectsToolStripMenuItem,
            this.toolStripMenuItem3,
            this.viewProductFolderToolStripMenuItem,
            this.toolStripSeparator1,
            this.browserToolStripMenuItem,
            this.deleteCookiesToolStripMenuItem,
            this.toolStripMenuItemCopyProject,
            this.toolStripMenuItem1,
            this.enterLicenseToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(260, 226);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // newToolStripMenuItem
            // 
            this.newToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newDefaultProjectToolStripMenuItem,
            this.newCustomProjectToolStripMenuItem});
            this.newToolStripMenuItem.Name = "newToolStripMenuItem";
            this.newToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.newToolStripMenuItem.Text = "New";
            // 
            // newDefaultProjectToolStripMenuItem
            // 
            this.newDefaultProjectToolStripMenuItem.Name = "newDefaultProjectToolStripMenuItem";
            this.newDefaultProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.newDefaultProjectToolStripMenuItem.Text = "Default Project";
            this.newDefaultProjectToolStripMenuItem.Click += new System.EventHandler(this.NewDefaultProject);
            // 
            // newCustomProjectToolStripMenuItem
            // 
            this.newCustomProjectToolStripMenuItem.Name = "newCustomProjectToolStripMenuItem";
            this.newCustomProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.newCustomProjectToolStripMenuItem.Text = "Custom Project...";
            this.newCustomProjectToolStripMenuItem.Click += new System.EventHandler(this.NewCustomProject);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openDefaultProjectToolStripMenuItem,
            this.openCustomProjectToolStripMenuItem});
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.openToolStripMenuItem.Text = "Open";
            // 
            // openDefaultProjectToolStripMenuItem
            // 
            this.openDefaultProjectToolStripMenuItem.Name = "openDefaultProjectToolStripMenuItem";
            this.openDefaultProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.openDefaultProjectToolStripMenuItem.Text = "Default Project";
            this.openDefaultProjectToolStripMenuItem.Click += new System.EventHandler(this.OpenDefaultProject);
            // 
            // openCustomProjectToolStripMenuItem
            // 
            this.openCustomProjectToolStripMenuItem.Name = "openCustomProjectToolStripMenuItem";
            this.openCustomProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.openCustomProjectToolStripMenuItem.Text = "Custom Project...";
            this.openCustomProjectToolStripMenuItem.Click += new System.EventHandler(this.OpenCustomProject);
            // 
            // openForCurrentPageToolStripMenuItem
            // 
            this.openForCurrentPageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.currentPageDefaultProjectToolStripMenuItem,
            this.currentPageCustomProjectToolStripMenuItem});
            this.openForCurrentPageToolStripMenuItem.Name = "openForCurrentPageToolStripMenuItem";
            this.openForCurrentPageToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.openForCurrentPageToolStripMenuItem.Text = "Open for the Current Page";
            // 
            // currentPageDefaultProjectToolStripMenuItem
            // 
            this.currentPageDefaultProjectToolStripMenuItem.Name = "currentPageDefaultProjectToolStripMenuItem";
            this.currentPageDefaultProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.currentPageDefaultProjectToolStripMenuItem.Text = "Default Project";
            this.currentPageDefaultProjectToolStripMenuItem.Click += new System.EventHandler(this.OpenDefaultProjectFromCurrentUrl);
            // 
            // currentPageCustomProjectToolStripMenuItem
            // 
            this.currentPageCustomProjectToolStripMenuItem.Name = "currentPageCustomProjectToolStripMenuItem";
            this.currentPageCustomProjectToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.currentPageCustomProjectToolStripMenuItem.Text = "Custom Project...";
            this.currentPageCustomProjectToolStripMenuItem.Click += new System.EventHandler(this.OpenCustomProjectFromCurrentUrl);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(256, 6);
            // 
            // recentProjectsToolStripMenuItem
            // 
            this.recentProjectsToolStripMenuItem.Name = "recentProjectsToolStripMenuItem";
            this.recentProjectsToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.recentProjectsToolStripMenuItem.Text = "Recent Projects";
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(256, 6);
            // 
            // viewProductFolderToolStripMenuItem
            // 
            this.viewProductFolderToolStripMenuItem.Name = "viewProductFolderToolStripMenuItem";
            this.viewProductFolderToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.viewProductFolderToolStripMenuItem.Text = "View Product Folder in File Explorer";
            this.viewProductFolderToolStripMenuItem.Click += new System.EventHandler(this.viewProductFolderToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(256, 6);
            // 
            // browserToolStripMenuItem
            // 
            this.browserToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.chromeToolStripMenuItem,
            this.firefoxToolStripMenuItem});
            this.browserToolStripMenuItem.Name = "browserToolStripMenuItem";
            this.browserToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.browserToolStripMenuItem.Text = "Restart Browser";
            // 
            // chromeToolStripMenuItem
            // 
            this.chromeToolStripMenuItem.Name = "chromeToolStripMenuItem";
            this.chromeToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.chromeToolStripMenuItem.Text = "Chrome";
            this.chromeToolStripMenuItem.Click += new System.EventHandler(this.UseChromeBrowser);
            // 
            // firefoxToolStripMenuItem
            // 
            this.firefoxToolStripMenuItem.Name = "firefoxToolStripMenuItem";
            this.firefoxToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.firefoxToolStripMenuItem.Text = "Firefox";
            this.firefoxToolStripMenuItem.Click += new System.EventHandler(this.UseFirefoxBrowser);
            // 
            // deleteCookiesToolStripMenuItem
            // 
            this.deleteCookiesToolStripMenuItem.Name = "deleteCookiesToolStripMenuItem";
            this.deleteCookiesToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.deleteCookiesToolStripMenuItem.Text = "Delete Cookies (Sign out)";
            this.deleteCookiesToolStripMenuItem.ToolTipText = "Delete domain cookies including login info";
            this.deleteCookiesToolStripMenuItem.Click += new System.EventHandler(this.deleteCookiesToolStripMenuItem_Click);
            // 
            // toolStripMenuItemCopyProject
            // 
            this.toolStripMenuItemCopyProject.Name = "toolStripMenuItemCopyProject";
            this.toolStripMenuItemCopyProject.Size = new System.Drawing.Size(259, 22);
            this.toolStripMenuItemCopyProject.Text = "Replicate Project";
            this.toolStripMenuItemCopyProject.ToolTipText = "Copy and edit a project file in disconnected mode";
            this.toolStripMenuItemCopyProject.Click += new System.EventHandler(this.toolStripMenuItemCopyProject_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(256, 6);
            // 
            // enterLicenseToolStripMenuItem
            // 
            this.enterLicenseToolStripMenuItem.Name = "enterLicenseToolStripMenuItem";
            this.enterLicenseToolStripMenuItem.Size = new System.Drawing.Size(259, 22);
            this.enterLicenseToolStripMenuItem.Text = "Enter License";
            this.enterLicenseToolStripMenuItem.Click += new System.EventHandler(this.enterLicenseToolStripMenuItem_Click);
            // 
            // recentToolStripMenuItem
            // 
            this.recentToolStripMenuItem.Name = "recentToolStripMenuItem";
            this.recentToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.recentToolStripMenuItem.Text = "Recent";
            // 
            // splitContainer
            // 
            this.splitContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer.Panel1.BackgroundImage = global::MelvoVia.Wpf.Properties.Resources.bigdata;
            this.splitContainer.Panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.splitContainer.Panel1.Controls.Add(this.labelVersion);
            this.splitContainer.Panel1.Controls.Add(this.labelTitle);
            this.splitContainer.Panel1.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.splitContainer.Panel1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.splitContainer.Panel1MinSize = 0;
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.buttonMelvoVia);
            this.splitContainer.Panel2.Controls.Add(this.buttonDropdown);
            this.splitContainer.Panel2Collapsed = true;
            this.splitContainer.Panel2MinSize = 0;
            this.splitContainer.Size = new System.Drawing.Size(234, 167);
            this.splitContainer.SplitterDistance = 86;
            this.splitContainer.TabIndex = 2;
            // 
            // labelVersion
            // 
            this.labelVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelVersion.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.ForeColor = System.Drawing.Color.AliceBlue;
            this.labelVersion.Location = new System.Drawing.Point(137, 8);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(84, 13);
            this.labelVersion.TabIndex = 3;
            this.labelVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Verdana", 28F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelTitle.ForeColor = System.Drawing.Color.AliceBlue;
            this.labelTitle.Location = new System.Drawing.Point(8, 113);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(223, 46);
            this.labelTitle.TabIndex = 2;
            this.labelTitle.Text = "MelvoVia";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // buttonMelvoVia
            // 
            this.buttonMelvoVia.BackColor = System.Drawing.Color.Transparent;
            this.buttonMelvoVia.FlatAppearance.BorderSize = 0;
            this.buttonMelvoVia.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonMelvoVia.ForeColor = System.Drawing.Color.Transparent;
            this.buttonMelvoVia.Image = ((System.Drawing.Image)(resources.GetObject("buttonMelvoVia.Image")));
            this.buttonMelvoVia.ImageAlign = System.Drawing.ContentAlignment.BottomRight;
            this.buttonMelvoVia.Location = new System.Drawing.Point(0, 0);
            this.buttonMelvoVia.Margin = new System.Windows.Forms.Padding(0);
            this.buttonMelvoVia.Name = "buttonMelvoVia";
            this.buttonMelvoVia.Size = new System.Drawing.Size(74, 23);
            this.buttonMelvoVia.TabIndex = 0;
            this.buttonMelvoVia.UseVisualStyleBackColor = false;
            this.buttonMelvoVia.Click += new System.EventHandler(this.buttonMelvoVia_Click);
            // 
            // buttonDropdown
            // 
            this.buttonDropdown.FlatAppearance.BorderSize = 0;
            this.buttonDropdown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonDropdown.Image = global::MelvoVia.Wpf.Properties.Resources.drop_down_button;
            this.buttonDropdown.Location = new System.Drawing.Point(74, 1);
            this.buttonDropdown.Margin = new System.Windows.Forms.Padding(0);
            this.buttonDropdown.Name = "buttonDropdown";
            this.buttonDropdown.Size = new System.Drawing.Size(20, 19);
            this.buttonDropdown.TabIndex = 1;
            this.buttonDropdown.UseVisualStyleBackColor = true;
            this.buttonDropdown.Click += new System.EventHandler(this.buttonDropdown_Click);
            // 
            // ToolbarForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(234, 167);
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.Controls.Add(this.splitContainer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ToolbarForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MelvoVia";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ToolbarForm_FormClosed);
            this.Load += new System.EventHandler(this.ToolbarForm_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.Button buttonMelvoVia;
        private System.Windows.Forms.Button buttonDropdown;
        private System.Windows.Forms.ToolStripMenuItem recentToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem recentProjectsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripMenuItem deleteCookiesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newDefaultProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newCustomProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openDefaultProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openCustomProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openForCurrentPageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem currentPageDefaultProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem currentPageCustomProjectToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem browserToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem chromeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem firefoxToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.ToolStripMenuItem viewProductFolderToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem enterLicenseToolStripMenuItem;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemCopyProject;
    }
}
