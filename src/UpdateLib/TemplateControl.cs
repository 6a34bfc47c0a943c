/*
 * Windows Forms user control that puts a toolbar holding one "Update check" button at its top,
 * with the button icon loaded from the control's resources. InitializeComponent creates both and
 * lays them out.
 */
using System.Drawing;

namespace UpdateLib
{
    public class TemplateControl : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.ToolStrip Tlp_Updater;
        private System.Windows.Forms.ToolStripButton Tsb_UpdateCheck;
        private System.ComponentModel.IContainer components = null;
        
        public TemplateControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TemplateControl));
			this.Tlp_Updater = new System.Windows.Forms.ToolStrip();
			this.Tsb_UpdateCheck = new System.Windows.Forms.ToolStripButton();
			this.Tlp_Updater.SuspendLayout();
			this.SuspendLayout();
			//
			// Tlp_Updater
			//
			this.Tlp_Updater.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
															Tsb_UpdateCheck});
			this.Tlp_Updater.Location = new System.Drawing.Point(0, 0);
			this.Tlp_Updater.Name = "Tlp_Updater";
			this.Tlp_Updater.Size = new System.Drawing.Size(672, 25);
			this.Tlp_Updater.TabIndex = 0;
			this.Tlp_Updater.Text = "toolStrip1";
			//
			// Tsb_UpdateCheck
			//
			this.Tsb_UpdateCheck.Image = ((System.Drawing.Image)(resources.GetObject("Tsb_UpdateCheck.Image")));
			this.Tsb_UpdateCheck.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.Tsb_UpdateCheck.Name = "Tsb_UpdateCheck";
			this.Tsb_UpdateCheck.Size = new System.Drawing.Size(99, 22);
			this.Tsb_UpdateCheck.Text = "Update check";
			//
			// TemplateControl
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.Tlp_Updater);
			this.Name = "TemplateControl";
			this.Size = new System.Drawing.Size(672, 342);
			this.Tlp_Updater.ResumeLayout(false);
			this.Tlp_Updater.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        #endregion
    }
}
