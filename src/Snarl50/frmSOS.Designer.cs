namespace Snarl50
{
  partial class frmSOS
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
      this.tbOutput = new System.Windows.Forms.TextBox();
      this.SuspendLayout();
      // 
      // tbOutput
      // 
      this.tbOutput.AcceptsReturn = true;
      this.tbOutput.Anchor = System.Windows.Forms.AnchorStyles.None;
      this.tbOutput.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
      this.tbOutput.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.tbOutput.ForeColor = System.Drawing.Color.Gold;
      this.tbOutput.Location = new System.Drawing.Point(0, 0);
      this.tbOutput.Multiline = true;
      this.tbOutput.Name = "tbOutput";
      this.tbOutput.ReadOnly = true;
      this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.tbOutput.Size = new System.Drawing.Size(589, 410);
      this.tbOutput.TabIndex = 2;
      this.tbOutput.TabStop = false;
      this.tbOutput.Text = "12345678901234567890123456789012345678901234567890123456789012345678901234567890";
      // 
      // frmSOS
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(580, 400);
      this.Controls.Add(this.tbOutput);
      this.MaximizeBox = false;
      this.Name = "frmSOS";
      this.Text = "♥ S.O.S ♥";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.TextBox tbOutput;
  }
}
