using System;
using System.Drawing;
using System.Windows.Forms; 
using Newtonsoft.Json;

namespace HaloBatch
{
    public class SelectPreset : Form
    {
        #region Windows stuff

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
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
        this.ReplaceAll = new System.Windows.Forms.RadioButton();
        this.Merge = new System.Windows.Forms.RadioButton();
        this.DoNothing = new System.Windows.Forms.RadioButton();
        this.button1 = new System.Windows.Forms.Button();
        this.button2 = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // ReplaceAll
        // 
        this.ReplaceAll.AutoSize = true;
        this.ReplaceAll.Location = new System.Drawing.Point(79, 12);
        this.ReplaceAll.Name = "ReplaceAll";
        this.ReplaceAll.Size = new System.Drawing.Size(136, 17);
        this.ReplaceAll.TabIndex = 1;
        this.ReplaceAll.TabStop = true;
        this.ReplaceAll.Text = "Apply new event preset";
        this.ReplaceAll.UseVisualStyleBackColor = true;
        // 
        // Merge
        // 
        this.Merge.AutoSize = true;
        this.Merge.Location = new System.Drawing.Point(79, 35);
        this.Merge.Name = "Merge";
        this.Merge.Size = new System.Drawing.Size(235, 17);
        this.Merge.TabIndex = 3;
        this.Merge.TabStop = true;
        this.Merge.Text = "Merge existing events with new event preset";
        this.Merge.UseVisualStyleBackColor = true;
        // 
        // DoNothing
        // 
        this.DoNothing.AutoSize = true;
        this.DoNothing.Location = new System.Drawing.Point(79, 58);
        this.DoNothing.Name = "DoNothing";
        this.DoNothing.Size = new System.Drawing.Size(123, 17);
        this.DoNothing.TabIndex = 4;
        this.DoNothing.TabStop = true;
        this.DoNothing.Text = "Keep existing events";
        this.DoNothing.UseVisualStyleBackColor = true;
        // 
        // button1
        // 
        this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.button1.Location = new System.Drawing.Point(187, 95);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(75, 23);
        this.button1.TabIndex = 5;
        this.button1.Text = "OK";
        this.button1.UseVisualStyleBackColor = true;
        // 
        // button2
        // 
        this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.button2.Location = new System.Drawing.Point(79, 95);
        this.button2.Name = "button2";
        this.button2.Size = new System.Drawing.Size(75, 23);
        this.button2.TabIndex = 6;
        this.button2.Text = "Cancel";
        this.button2.UseVisualStyleBackColor = true;
        // 
        // SelectPreset
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(371, 141);
        this.Controls.Add(this.button2);
        this.Controls.Add(this.button1);
        this.Controls.Add(this.DoNothing);
        this.Controls.Add(this.Merge);
        this.Controls.Add(this.ReplaceAll);
        this.Name = "SelectPreset";
        this.Text = "Upgrade Options";
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private RadioButton ReplaceAll;
    private RadioButton Merge;
    private RadioButton DoNothing;
    private Button button1;
    private Button button2;
    #endregion
    #endregion

    public SelectPreset ()
    {
      InitializeComponent ();
    }

    public static string Popup ()
    {
      SelectPreset form = new SelectPreset ();
      G.Position (form);
      form.Merge.Select ();
      form.Merge.Focus ();
      form.DoNothing.Checked = true;

      string opts = null;
      if (form.ShowDialog () == DialogResult.OK)
      {
        if (form.ReplaceAll.Checked)
          opts = "/api/config/presets/CLOSEST";
        else if (form.Merge.Checked)
          opts = "/api/config/presets/CLOSEST?opts=497";
        else
          opts = "";
      }
      form.Dispose ();
      G.Log ("SelectPreset "+(String.IsNullOrEmpty(opts) ? "-" : opts));
      return opts;
    }

  }

}
