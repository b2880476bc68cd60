namespace TalmeVio
{
    partial class CertSelectForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Without OK no handle has passed to the caller, so all of them are freed here.
            if (disposing && m_selIndex == -1)
            {
                m_certs.ForEach(cert => WeltanoPKICertFreeCert(cert));
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertSelectForm));
            this.certLstView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.certIconLst = new System.Windows.Forms.ImageList(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.OKBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.DisplayBtn = new System.Windows.Forms.Button();
            this.switchPic = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.switchPic)).BeginInit();
            this.SuspendLayout();
            // 
            // certLstView
            // 
            this.certLstView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.certLstView.FullRowSelect = true;
            this.certLstView.LargeImageList = this.certIconLst;
            this.certLstView.Location = new System.Drawing.Point(12, 33);
            this.certLstView.MultiSelect = false;
            this.certLstView.Name = "certLstView";
            this.certLstView.Size = new System.Drawing.Size(430, 153);
            this.certLstView.SmallImageList = this.certIconLst;
            this.certLstView.TabIndex = 0;
            this.certLstView.UseCompatibleStateImageBehavior = false;
            this.certLstView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "颁发给";
            this.columnHeader1.Width = 103;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "颁发者";
            this.columnHeader2.Width = 155;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "证书用途";
            this.columnHeader3.Width = 64;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "截止日期";
            this.columnHeader4.Width = 96;
            // 
            // certIconLst
            // 
            this.certIconLst.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("certIconLst.ImageStream")));
            this.certIconLst.TransparentColor = System.Drawing.Color.Transparent;
            this.certIconLst.Images.SetKeyName(0, "cert.bmp");
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "请选择证书：";
            // 
            // OKBtn
            // 
            this.OKBtn.Location = new System.Drawing.Point(186, 201);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.Size = new System.Drawing.Size(75, 23);
            this.OKBtn.TabIndex = 2;
            this.OKBtn.Text = "确认";
            this.OKBtn.UseVisualStyleBackColor = true;
            this.OKBtn.Click += new System.EventHandler(this.OKBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.Location = new System.Drawing.Point(276, 201);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 2;
            this.cancelBtn.Text = "取消";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // DisplayBtn
            // 
            this.DisplayBtn.Location = new System.Drawing.Point(367, 201);
            this.DisplayBtn.Name = "DisplayBtn";
            this.DisplayBtn.Size = new System.Drawing.Size(75, 23);
            this.DisplayBtn.TabIndex = 2;
            this.DisplayBtn.Text = "查看证书";
            this.DisplayBtn.UseVisualStyleBackColor = true;
            this.DisplayBtn.Click += new System.EventHandler(this.DisplayBtn_Click);
            // 
            // switchPic
            // 
            this.switchPic.BackColor = System.Drawing.Color.Transparent;
            this.switchPic.Cursor = System.Windows.Forms.Cursors.Hand;
            this.switchPic.Image = ((System.Drawing.Image)(resources.GetObject("switchPic.Image")));
            this.switchPic.Location = new System.Drawing.Point(420, 4);
            this.switchPic.Name = "switchPic";
            this.switchPic.Size = new System.Drawing.Size(22, 23);
            this.switchPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.switchPic.TabIndex = 7;
            this.switchPic.TabStop = false;
            this.switchPic.Click += new System.EventHandler(this.switchPic_Click);
            // 
            // CertSelectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(455, 236);
            this.Controls.Add(this.switchPic);
            this.Controls.Add(this.DisplayBtn);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.OKBtn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.certLstView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.Name = "CertSelectForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "证书选择";
            ((System.ComponentModel.ISupportInitialize)(this.switchPic)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ListView certLstView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button OKBtn;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.Button DisplayBtn;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ImageList certIconLst;
        private System.Windows.Forms.PictureBox switchPic;
    }
}
