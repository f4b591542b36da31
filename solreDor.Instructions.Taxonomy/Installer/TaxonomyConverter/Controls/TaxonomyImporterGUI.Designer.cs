// ReSharper disable All

namespace Installer.TaxonomyConverter.Controls
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Windows.Forms;
    
    
    partial class TaxonomyImporterGUI
    {
        
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        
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
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.btnLoadTermGroups = new System.Windows.Forms.Button();
            this.btnSaveInstruction = new System.Windows.Forms.Button();
            this.btnFilePick = new System.Windows.Forms.Button();
            this.clbTermGroups = new System.Windows.Forms.ComboBox();
            this.lblTermgroups = new System.Windows.Forms.Label();
            this.tbSiteUrl = new System.Windows.Forms.TextBox();
            this.lblSiteUrl = new System.Windows.Forms.Label();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(5, 5, 0, 3);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.btnLoadTermGroups);
            this.splitContainer1.Panel1.Controls.Add(this.btnSaveInstruction);
            this.splitContainer1.Panel1.Controls.Add(this.btnFilePick);
            this.splitContainer1.Panel1.Controls.Add(this.clbTermGroups);
            this.splitContainer1.Panel1.Controls.Add(this.lblTermgroups);
            this.splitContainer1.Panel1.Controls.Add(this.tbSiteUrl);
            this.splitContainer1.Panel1.Controls.Add(this.lblSiteUrl);
            this.splitContainer1.Size = new System.Drawing.Size(408, 171);
            this.splitContainer1.SplitterDistance = 378;
            this.splitContainer1.SplitterWidth = 5;
            this.splitContainer1.TabIndex = 0;
            // 
            // LoadTermGroups
            // 
            this.btnLoadTermGroups.Location = new System.Drawing.Point(4, 31);
            this.btnLoadTermGroups.Margin = new System.Windows.Forms.Padding(2);
            this.btnLoadTermGroups.Name = "LoadTermGroups";
            this.btnLoadTermGroups.Size = new System.Drawing.Size(400, 23);
            this.btnLoadTermGroups.TabIndex = 0;
            this.btnLoadTermGroups.Text = "$Termgroups:LoadTermGroups";
            this.btnLoadTermGroups.UseVisualStyleBackColor = true;
            this.btnLoadTermGroups.Click += this.LoadTermGroupsClick;
            // 
            // btnSaveInstruction
            // 
            this.btnSaveInstruction.Location = new System.Drawing.Point(4, 60);
            this.btnSaveInstruction.Margin = new System.Windows.Forms.Padding(2);
            this.btnSaveInstruction.Name = "btnSaveInstruction";
            this.btnSaveInstruction.Size = new System.Drawing.Size(400, 23);
            this.btnSaveInstruction.TabIndex = 1;
            this.btnSaveInstruction.Text = "$Termgroups:CreateInstruction";
            this.btnSaveInstruction.UseVisualStyleBackColor = true;
            this.btnSaveInstruction.Click += this.btnSaveInstruction_Click;
            // 
            // btnFilePick
            // 
            this.btnFilePick.Location = new System.Drawing.Point(4, 89);
            this.btnFilePick.Margin = new System.Windows.Forms.Padding(2);
            this.btnFilePick.Name = "btnFilePick";
            this.btnFilePick.Size = new System.Drawing.Size(400, 23);
            this.btnFilePick.TabIndex = 2;
            this.btnFilePick.Text = "$Termgroups:Browse";
            this.btnFilePick.UseVisualStyleBackColor = true;
            this.btnFilePick.Click += this.BtnBrowseClick;
            // 
            // clbTermgroups
            // 
            this.clbTermGroups.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.clbTermGroups.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.clbTermGroups.DropDownWidth = 276;
            this.clbTermGroups.FormattingEnabled = true;
            this.clbTermGroups.Location = new System.Drawing.Point(128, 116);
            this.clbTermGroups.Margin = new System.Windows.Forms.Padding(2);
            this.clbTermGroups.Name = "clbTermGroups";
            this.clbTermGroups.Size = new System.Drawing.Size(276, 21);
            this.clbTermGroups.TabIndex = 3;
            // 
            // lblTermgroups
            // 
            this.lblTermgroups.AutoSize = true;
            this.lblTermgroups.Location = new System.Drawing.Point(4, 116);
            this.lblTermgroups.Margin = new System.Windows.Forms.Padding(2);
            this.lblTermgroups.Name = "lblTermgroups";
            this.lblTermgroups.Size = new System.Drawing.Size(89, 13);
            this.lblTermgroups.TabIndex = 4;
            this.lblTermgroups.Text = "$Termgroups";
            // 
            // tbSiteUrl
            // 
            this.tbSiteUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSiteUrl.Location = new System.Drawing.Point(128, 3);
            this.tbSiteUrl.Margin = new System.Windows.Forms.Padding(2);
            this.tbSiteUrl.Name = "tbSiteUrl";
            this.tbSiteUrl.Size = new System.Drawing.Size(276, 20);
            this.tbSiteUrl.TabIndex = 5;
            this.tbSiteUrl.Text = string.Empty;
            // 
            // lblSiteUrl
            // 
            this.lblSiteUrl.AutoSize = true;
            this.lblSiteUrl.Location = new System.Drawing.Point(4, 4);
            this.lblSiteUrl.Margin = new System.Windows.Forms.Padding(2);
            this.lblSiteUrl.Name = "lblSiteUrl";
            this.lblSiteUrl.Size = new System.Drawing.Size(100, 23);
            this.lblSiteUrl.TabIndex = 6;
            this.lblSiteUrl.Text = "$Termgroups:SiteUrl";
            // 
            // TaxonomyImporterGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "GenerateConfigurationExceptionView";
            this.Size = new System.Drawing.Size(440, 310);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ComboBox clbTermGroups;
        private System.Windows.Forms.Label lblTermgroups;
        private System.Windows.Forms.TextBox tbSiteUrl;
        private System.Windows.Forms.Label lblSiteUrl;
        private System.Windows.Forms.Button btnLoadTermGroups;
        private System.Windows.Forms.Button btnSaveInstruction;
        private System.Windows.Forms.Button btnFilePick;
    }
}
