namespace VSSpeeder
{
    partial class VSSpeedSettings
    {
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
            this.chkStopBuildOnFailure = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.chkStopDesignersFromMonitoringBuild = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // chkStopBuildOnFailure
            // 
            this.chkStopBuildOnFailure.AutoSize = true;
            this.chkStopBuildOnFailure.Checked = global::VSSpeeder.Properties.Settings.Default.StopBuildOnFirstFailure;
            this.chkStopBuildOnFailure.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStopBuildOnFailure.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::VSSpeeder.Properties.Settings.Default, "StopBuildOnFirstFailure", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.chkStopBuildOnFailure.Location = new System.Drawing.Point(13, 13);
            this.chkStopBuildOnFailure.Name = "chkStopBuildOnFailure";
            this.chkStopBuildOnFailure.Size = new System.Drawing.Size(138, 17);
            this.chkStopBuildOnFailure.TabIndex = 0;
            this.chkStopBuildOnFailure.Text = "Stop build on first failure";
            this.chkStopBuildOnFailure.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(446, 197);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Close";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // chkStopDesignersFromMonitoringBuild
            // 
            this.chkStopDesignersFromMonitoringBuild.AutoSize = true;
            this.chkStopDesignersFromMonitoringBuild.Checked = global::VSSpeeder.Properties.Settings.Default.StopDesignersFromMonitoringTheBuild;
            this.chkStopDesignersFromMonitoringBuild.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStopDesignersFromMonitoringBuild.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::VSSpeeder.Properties.Settings.Default, "StopDesignersFromMonitoringTheBuild", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.chkStopDesignersFromMonitoringBuild.Location = new System.Drawing.Point(13, 36);
            this.chkStopDesignersFromMonitoringBuild.Name = "chkStopDesignersFromMonitoringBuild";
            this.chkStopDesignersFromMonitoringBuild.Size = new System.Drawing.Size(213, 17);
            this.chkStopDesignersFromMonitoringBuild.TabIndex = 2;
            this.chkStopDesignersFromMonitoringBuild.Text = "Stop designers from monitoring the build";
            this.chkStopDesignersFromMonitoringBuild.UseVisualStyleBackColor = true;
            // 
            // VSSpeedSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(533, 232);
            this.Controls.Add(this.chkStopDesignersFromMonitoringBuild);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.chkStopBuildOnFailure);
            this.Name = "VSSpeedSettings";
            this.Text = "Speeeder....";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox chkStopBuildOnFailure;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.CheckBox chkStopDesignersFromMonitoringBuild;
    }
}
