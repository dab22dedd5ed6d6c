/*
 * A borderless About dialog whose text and OK button sit on top of a picture that fills the whole
 * form. The constructor moves each label and the button into the picture box, so their transparent
 * backgrounds show the image. OnLoad then fills the labels from the app version and from
 * LicenseService, clearing any label whose value is missing. LicenseService must be set before the
 * form loads, because OnLoad reads it without a null check.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using OblaRo.Core.Extensions;

namespace RENLAREL.OblaRo.App
{
    public class COCAboutBox : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        private System.Windows.Forms.Button m_ctrlClose;
        private System.Windows.Forms.Label m_ctrlVersion;
        private System.Windows.Forms.Label licenseKeyLabel;
        private System.Windows.Forms.Label licenseKeyExpiration;
        private System.Windows.Forms.Label softwareDisclosuresText;
        private System.Windows.Forms.Label licenseType;
        private System.Windows.Forms.Label installationId;
        private System.Windows.Forms.Label copyrightLabel;
        private System.Windows.Forms.PictureBox m_ctrlBitmap;

        public COCAboutBox()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // The picture box fills the client area from (0,0), so the designer locations stay the
            // same after reparenting.
            m_ctrlVersion.Parent = m_ctrlBitmap;
            licenseKeyExpiration.Parent = m_ctrlBitmap;
            licenseKeyLabel.Parent = m_ctrlBitmap;
            licenseType.Parent = m_ctrlBitmap;
            installationId.Parent = m_ctrlBitmap;
            softwareDisclosuresText.Parent = m_ctrlBitmap;
            copyrightLabel.Parent = m_ctrlBitmap;

            // move the close button to be below the image
            this.Controls.Remove(m_ctrlClose);
            // Inside the picture box, the button is drawn over the image rather than hidden behind
            // it.
            m_ctrlBitmap.Controls.Add(m_ctrlClose);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Managed components are released only on an explicit Dispose, not from the finalizer.
            if( disposing )
            {
                if(components != null)
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var appVersion = new COCAppVersion();
            m_ctrlVersion.Text = "version {0}".F(appVersion.ShortVersion);

            // The year comes from the clock on every load and replaces the designer's placeholder
            // text.
            var copyrightYear = DateTime.Now.Year.ToString();
            copyrightLabel.Text = "©" + copyrightYear + " OblaRo Technology, LLC." + Environment.NewLine + "All Rights Reserved." + Environment.NewLine + "www.product-vendor.example";
            string key = LicenseService.LicenseKeyMasked;
            // A null or whitespace masked key is shown as "n/a".
            if (String.IsNullOrWhiteSpace(key))
            {
                key = "n/a"; // not available
            }
            // The caption is lowercased, so a caption "License Key" with no key gives "license
            // key: n/a".
            licenseKeyLabel.Text = LicenseService.LicenseKeyCaption.ToLower() + ": " + key;

            var expirationDate = LicenseService.ExpirationDate;

            // Both the flag and a non-null date are needed. The n0 format groups thousands, so
            // 1234 days reads "1,234 days" in an en-US culture.
            if (LicenseService.HasExpiration && expirationDate != null)
            {
                licenseKeyExpiration.Text = "expires: {0} ({1:n0} days)".F(expirationDate.Value.ToShortDateString(), LicenseService.LicenseDaysRemaining);
            }
            else
            {
                // Clearing the label hides the designer placeholder.
                licenseKeyExpiration.Text = "";
            }

            var subscriptionType = LicenseService.LicenseType;
            if (!String.IsNullOrWhiteSpace(subscriptionType))
            {
                licenseType.Text = "subscription: " + subscriptionType;
            }
            else
            {
                licenseType.Text = "";
            }

            var installId = LicenseService.InstallationId;

            if (!String.IsNullOrWhiteSpace(installId))
            {
                // The id goes on a second line, which fits the label's height of two 17-pixel
                // rows.
                installationId.Text = "installation id: " + Environment.NewLine + installId;
            }
            else
            {
                installationId.Text = "";
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(COCAboutBox));
            this.m_ctrlBitmap = new System.Windows.Forms.PictureBox();
            this.m_ctrlClose = new System.Windows.Forms.Button();
            this.m_ctrlVersion = new System.Windows.Forms.Label();
            this.licenseKeyLabel = new System.Windows.Forms.Label();
            this.licenseKeyExpiration = new System.Windows.Forms.Label();
            this.softwareDisclosuresText = new System.Windows.Forms.Label();
            this.licenseType = new System.Windows.Forms.Label();
            this.installationId = new System.Windows.Forms.Label();
            this.copyrightLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.m_ctrlBitmap)).BeginInit();
            this.SuspendLayout();
            // 
            // m_ctrlBitmap
            // 
            this.m_ctrlBitmap.BackColor = System.Drawing.Color.Transparent;
            this.m_ctrlBitmap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_ctrlBitmap.ErrorImage = null;
            this.m_ctrlBitmap.Image = ((System.Drawing.Image)(resources.GetObject("m_ctrlBitmap.Image")));
            this.m_ctrlBitmap.InitialImage = null;
            this.m_ctrlBitmap.Location = new System.Drawing.Point(0, 0);
            this.m_ctrlBitmap.Name = "m_ctrlBitmap";
            this.m_ctrlBitmap.Size = new System.Drawing.Size(801, 428);
            this.m_ctrlBitmap.TabIndex = 1;
            this.m_ctrlBitmap.TabStop = false;
            // 
            // m_ctrlClose
            // 
            this.m_ctrlClose.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(85)))), ((int)(((byte)(39)))), ((int)(((byte)(140)))));
            this.m_ctrlClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_ctrlClose.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.m_ctrlClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_ctrlClose.ForeColor = System.Drawing.Color.White;
            this.m_ctrlClose.Location = new System.Drawing.Point(666, 355);
            this.m_ctrlClose.Name = "m_ctrlClose";
            this.m_ctrlClose.Size = new System.Drawing.Size(99, 30);
            this.m_ctrlClose.TabIndex = 2;
            this.m_ctrlClose.Text = "&OK";
            this.m_ctrlClose.UseVisualStyleBackColor = false;
            // 
            // m_ctrlVersion
            // 
            this.m_ctrlVersion.AutoSize = true;
            this.m_ctrlVersion.BackColor = System.Drawing.Color.Transparent;
            this.m_ctrlVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlVersion.ForeColor = System.Drawing.Color.White;
            this.m_ctrlVersion.Location = new System.Drawing.Point(494, 81);
            this.m_ctrlVersion.Name = "m_ctrlVersion";
            this.m_ctrlVersion.Size = new System.Drawing.Size(80, 20);
            this.m_ctrlVersion.TabIndex = 3;
            this.m_ctrlVersion.Text = "Rev. 0.0.0";
            // 
            // licenseKeyLabel
            // 
            this.licenseKeyLabel.BackColor = System.Drawing.Color.Transparent;
            this.licenseKeyLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.licenseKeyLabel.ForeColor = System.Drawing.Color.White;
            this.licenseKeyLabel.Location = new System.Drawing.Point(495, 143);
            this.licenseKeyLabel.Name = "licenseKeyLabel";
            this.licenseKeyLabel.Size = new System.Drawing.Size(290, 17);
            this.licenseKeyLabel.TabIndex = 4;
            this.licenseKeyLabel.Text = "license key: ******************************#####";
            // 
            // licenseKeyExpiration
            // 
            this.licenseKeyExpiration.BackColor = System.Drawing.Color.Transparent;
            this.licenseKeyExpiration.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.licenseKeyExpiration.ForeColor = System.Drawing.Color.White;
            this.licenseKeyExpiration.Location = new System.Drawing.Point(495, 209);
            this.licenseKeyExpiration.Name = "licenseKeyExpiration";
            this.licenseKeyExpiration.Size = new System.Drawing.Size(290, 17);
            this.licenseKeyExpiration.TabIndex = 5;
            this.licenseKeyExpiration.Text = "expires: mm/dd/yyyy (### days)";
            // 
            // softwareDisclosuresText
            // 
            this.softwareDisclosuresText.AutoSize = true;
            this.softwareDisclosuresText.BackColor = System.Drawing.Color.Transparent;
            this.softwareDisclosuresText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.softwareDisclosuresText.ForeColor = System.Drawing.Color.Silver;
            this.softwareDisclosuresText.Location = new System.Drawing.Point(35, 212);
            this.softwareDisclosuresText.Name = "softwareDisclosuresText";
            this.softwareDisclosuresText.Size = new System.Drawing.Size(146, 13);
            this.softwareDisclosuresText.TabIndex = 7;
            this.softwareDisclosuresText.Text = "3rd party software disclosures";
            this.softwareDisclosuresText.Click += new System.EventHandler(this.softwareDisclosuresText_Click);
            // 
            // licenseType
            // 
            this.licenseType.BackColor = System.Drawing.Color.Transparent;
            this.licenseType.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.licenseType.ForeColor = System.Drawing.Color.White;
            this.licenseType.Location = new System.Drawing.Point(495, 176);
            this.licenseType.Name = "licenseType";
            this.licenseType.Size = new System.Drawing.Size(290, 17);
            this.licenseType.TabIndex = 8;
            this.licenseType.Text = "subscription: OblaRo Subscription";
            // 
            // installationId
            // 
            this.installationId.BackColor = System.Drawing.Color.Transparent;
            this.installationId.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.installationId.ForeColor = System.Drawing.Color.White;
            this.installationId.Location = new System.Drawing.Point(495, 242);
            this.installationId.Name = "installationId";
            this.installationId.Size = new System.Drawing.Size(290, 34);
            this.installationId.TabIndex = 9;
            this.installationId.Text = "installation id: \r\nXXXXX-XXXXX-XXXXX-XXXXX-XXXXX-X";
            // 
            // copyrightLabel
            // 
            this.copyrightLabel.BackColor = System.Drawing.Color.Transparent;
            this.copyrightLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.copyrightLabel.ForeColor = System.Drawing.Color.Silver;
            this.copyrightLabel.Location = new System.Drawing.Point(35, 154);
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Size = new System.Drawing.Size(200, 45);
            this.copyrightLabel.TabIndex = 10;
            this.copyrightLabel.Text = "©2000 OblaRo Technology, LLC.\r\nAll Rights Reserved.\r\nwww.product-vendor.example";
            // 
            // COCAboutBox
            // 
            this.AcceptButton = this.m_ctrlClose;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(801, 428);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.installationId);
            this.Controls.Add(this.licenseType);
            this.Controls.Add(this.softwareDisclosuresText);
            this.Controls.Add(this.licenseKeyExpiration);
            this.Controls.Add(this.licenseKeyLabel);
            this.Controls.Add(this.m_ctrlVersion);
            this.Controls.Add(this.m_ctrlClose);
            this.Controls.Add(this.m_ctrlBitmap);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "COCAboutBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About OblaRo";
            this.TransparencyKey = System.Drawing.SystemColors.Control;
            ((System.ComponentModel.ISupportInitialize)(this.m_ctrlBitmap)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Must be assigned before the form is shown, since OnLoad reads it.
        /// </summary>
        public RENLAREL.OblaRo.Admin.COCLicenseService LicenseService { get; set; }

        private void softwareDisclosuresText_Click(object sender, System.EventArgs e)
        {
            var ps = new ProcessStartInfo("http://product-vendor.example/third-party-software.html");
            // The address is handed to the operating system to open.
            Process.Start(ps);
        }
    }
}
