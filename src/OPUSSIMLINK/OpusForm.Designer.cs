namespace OPUSSIMLINK
{
    partial class OpusForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OpusForm));
            this.Close_Button = new System.Windows.Forms.Button();
            this.Spy_Button = new System.Windows.Forms.Button();
            this.Caption_TextBox = new System.Windows.Forms.TextBox();
            this.Logo_PictureBox = new System.Windows.Forms.PictureBox();
            this.Minimised_CheckBox = new System.Windows.Forms.CheckBox();
            this.Disable_Sim_CheckBox = new System.Windows.Forms.CheckBox();
            this.GPS_Mode_ComboBox = new System.Windows.Forms.ComboBox();
            this.GPS_Input_Port_TextBox = new System.Windows.Forms.TextBox();
            this.GPS_Output_Port_TextBox = new System.Windows.Forms.TextBox();
            this.GPS_IP_Address_TextBox = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.Set_Defaults_Button = new System.Windows.Forms.Button();
            this.Disable_Traffic_CheckBox = new System.Windows.Forms.CheckBox();
            this.Sim_TextBox = new System.Windows.Forms.TextBox();
            this.Device_TextBox = new System.Windows.Forms.TextBox();
            this.Minimise_Button = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.Logo_PictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Close_Button
            // 
            this.Close_Button.BackColor = System.Drawing.Color.LightGray;
            this.Close_Button.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Close_Button.ForeColor = System.Drawing.Color.Black;
            this.Close_Button.Location = new System.Drawing.Point(386, 177);
            this.Close_Button.Name = "Close_Button";
            this.Close_Button.Size = new System.Drawing.Size(102, 24);
            this.Close_Button.TabIndex = 125;
            this.Close_Button.TabStop = false;
            this.Close_Button.Text = "Close";
            this.Close_Button.UseVisualStyleBackColor = false;
            this.Close_Button.Click += new System.EventHandler(this.Close_Button_Click);
            // 
            // Spy_Button
            // 
            this.Spy_Button.BackColor = System.Drawing.Color.LightGray;
            this.Spy_Button.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Spy_Button.ForeColor = System.Drawing.Color.Black;
            this.Spy_Button.Location = new System.Drawing.Point(278, 177);
            this.Spy_Button.Name = "Spy_Button";
            this.Spy_Button.Size = new System.Drawing.Size(102, 24);
            this.Spy_Button.TabIndex = 126;
            this.Spy_Button.TabStop = false;
            this.Spy_Button.Text = "Spy";
            this.Spy_Button.UseVisualStyleBackColor = false;
            this.Spy_Button.Click += new System.EventHandler(this.Spy_Button_Click);
            // 
            // Caption_TextBox
            // 
            this.Caption_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(0)))));
            this.Caption_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Caption_TextBox.ForeColor = System.Drawing.Color.Gainsboro;
            this.Caption_TextBox.Location = new System.Drawing.Point(12, 12);
            this.Caption_TextBox.Name = "Caption_TextBox";
            this.Caption_TextBox.ReadOnly = true;
            this.Caption_TextBox.ShortcutsEnabled = false;
            this.Caption_TextBox.Size = new System.Drawing.Size(446, 26);
            this.Caption_TextBox.TabIndex = 0;
            this.Caption_TextBox.TabStop = false;
            this.Caption_TextBox.Text = "Opus Template";
            this.Caption_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.Caption_TextBox.WordWrap = false;
            // 
            // Logo_PictureBox
            // 
            this.Logo_PictureBox.Image = ((System.Drawing.Image)(resources.GetObject("Logo_PictureBox.Image")));
            this.Logo_PictureBox.Location = new System.Drawing.Point(12, 128);
            this.Logo_PictureBox.Name = "Logo_PictureBox";
            this.Logo_PictureBox.Size = new System.Drawing.Size(120, 73);
            this.Logo_PictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.Logo_PictureBox.TabIndex = 149;
            this.Logo_PictureBox.TabStop = false;
            // 
            // Minimised_CheckBox
            // 
            this.Minimised_CheckBox.AutoSize = true;
            this.Minimised_CheckBox.Location = new System.Drawing.Point(158, 184);
            this.Minimised_CheckBox.Name = "Minimised_CheckBox";
            this.Minimised_CheckBox.Size = new System.Drawing.Size(97, 17);
            this.Minimised_CheckBox.TabIndex = 150;
            this.Minimised_CheckBox.Text = "Start Minimised";
            this.Minimised_CheckBox.UseVisualStyleBackColor = true;
            // 
            // Disable_Sim_CheckBox
            // 
            this.Disable_Sim_CheckBox.AutoSize = true;
            this.Disable_Sim_CheckBox.Location = new System.Drawing.Point(158, 128);
            this.Disable_Sim_CheckBox.Name = "Disable_Sim_CheckBox";
            this.Disable_Sim_CheckBox.Size = new System.Drawing.Size(104, 17);
            this.Disable_Sim_CheckBox.TabIndex = 153;
            this.Disable_Sim_CheckBox.Text = "Disable Sim Link";
            this.Disable_Sim_CheckBox.UseVisualStyleBackColor = true;
            this.Disable_Sim_CheckBox.CheckedChanged += new System.EventHandler(this.Disable_Sim_CheckBox_CheckedChanged);
            // 
            // GPS_Mode_ComboBox
            // 
            this.GPS_Mode_ComboBox.FormattingEnabled = true;
            this.GPS_Mode_ComboBox.ItemHeight = 13;
            this.GPS_Mode_ComboBox.Location = new System.Drawing.Point(12, 66);
            this.GPS_Mode_ComboBox.Name = "GPS_Mode_ComboBox";
            this.GPS_Mode_ComboBox.Size = new System.Drawing.Size(153, 21);
            this.GPS_Mode_ComboBox.TabIndex = 154;
            this.GPS_Mode_ComboBox.SelectedIndexChanged += new System.EventHandler(this.GPS_Mode_ComboBox_SelectedIndexChanged);
            // 
            // GPS_Input_Port_TextBox
            // 
            this.GPS_Input_Port_TextBox.Location = new System.Drawing.Point(171, 67);
            this.GPS_Input_Port_TextBox.Name = "GPS_Input_Port_TextBox";
            this.GPS_Input_Port_TextBox.Size = new System.Drawing.Size(91, 20);
            this.GPS_Input_Port_TextBox.TabIndex = 157;
            this.GPS_Input_Port_TextBox.TabStop = false;
            this.GPS_Input_Port_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // GPS_Output_Port_TextBox
            // 
            this.GPS_Output_Port_TextBox.Location = new System.Drawing.Point(171, 93);
            this.GPS_Output_Port_TextBox.Name = "GPS_Output_Port_TextBox";
            this.GPS_Output_Port_TextBox.Size = new System.Drawing.Size(91, 20);
            this.GPS_Output_Port_TextBox.TabIndex = 156;
            this.GPS_Output_Port_TextBox.TabStop = false;
            this.GPS_Output_Port_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // GPS_IP_Address_TextBox
            // 
            this.GPS_IP_Address_TextBox.Location = new System.Drawing.Point(12, 93);
            this.GPS_IP_Address_TextBox.Name = "GPS_IP_Address_TextBox";
            this.GPS_IP_Address_TextBox.Size = new System.Drawing.Size(91, 20);
            this.GPS_IP_Address_TextBox.TabIndex = 155;
            this.GPS_IP_Address_TextBox.TabStop = false;
            this.GPS_IP_Address_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(267, 70);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(53, 13);
            this.label14.TabIndex = 160;
            this.label14.Text = "Input Port";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(267, 96);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(61, 13);
            this.label11.TabIndex = 159;
            this.label11.Text = "Output Port";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(108, 96);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(58, 13);
            this.label12.TabIndex = 158;
            this.label12.Text = "IP Address";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(115, 13);
            this.label1.TabIndex = 161;
            this.label1.Text = "GPS Output Options ...";
            // 
            // Set_Defaults_Button
            // 
            this.Set_Defaults_Button.BackColor = System.Drawing.Color.LightGray;
            this.Set_Defaults_Button.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Set_Defaults_Button.ForeColor = System.Drawing.Color.Black;
            this.Set_Defaults_Button.Location = new System.Drawing.Point(335, 66);
            this.Set_Defaults_Button.Name = "Set_Defaults_Button";
            this.Set_Defaults_Button.Size = new System.Drawing.Size(153, 47);
            this.Set_Defaults_Button.TabIndex = 162;
            this.Set_Defaults_Button.TabStop = false;
            this.Set_Defaults_Button.Text = "Set Default Settings";
            this.Set_Defaults_Button.UseVisualStyleBackColor = false;
            this.Set_Defaults_Button.Click += new System.EventHandler(this.Set_Defaults_Button_Click);
            // 
            // Disable_Traffic_CheckBox
            // 
            this.Disable_Traffic_CheckBox.AutoSize = true;
            this.Disable_Traffic_CheckBox.Location = new System.Drawing.Point(158, 151);
            this.Disable_Traffic_CheckBox.Name = "Disable_Traffic_CheckBox";
            this.Disable_Traffic_CheckBox.Size = new System.Drawing.Size(114, 17);
            this.Disable_Traffic_CheckBox.TabIndex = 164;
            this.Disable_Traffic_CheckBox.Text = "Disable Sim Traffic";
            this.Disable_Traffic_CheckBox.UseVisualStyleBackColor = true;
            this.Disable_Traffic_CheckBox.CheckedChanged += new System.EventHandler(this.Disable_Traffic_CheckBox_CheckedChanged);
            // 
            // Sim_TextBox
            // 
            this.Sim_TextBox.BackColor = System.Drawing.Color.DarkRed;
            this.Sim_TextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Sim_TextBox.ForeColor = System.Drawing.Color.White;
            this.Sim_TextBox.Location = new System.Drawing.Point(278, 127);
            this.Sim_TextBox.Name = "Sim_TextBox";
            this.Sim_TextBox.ReadOnly = true;
            this.Sim_TextBox.Size = new System.Drawing.Size(210, 20);
            this.Sim_TextBox.TabIndex = 165;
            this.Sim_TextBox.TabStop = false;
            this.Sim_TextBox.Text = "Simulator Not Connected";
            this.Sim_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // Device_TextBox
            // 
            this.Device_TextBox.BackColor = System.Drawing.Color.DarkRed;
            this.Device_TextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Device_TextBox.ForeColor = System.Drawing.Color.White;
            this.Device_TextBox.Location = new System.Drawing.Point(278, 150);
            this.Device_TextBox.Name = "Device_TextBox";
            this.Device_TextBox.ReadOnly = true;
            this.Device_TextBox.Size = new System.Drawing.Size(210, 20);
            this.Device_TextBox.TabIndex = 166;
            this.Device_TextBox.TabStop = false;
            this.Device_TextBox.Text = "Device Not Connected";
            this.Device_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // Minimise_Button
            // 
            this.Minimise_Button.BackColor = System.Drawing.Color.LightGray;
            this.Minimise_Button.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.Minimise_Button.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Minimise_Button.ForeColor = System.Drawing.Color.Black;
            this.Minimise_Button.Location = new System.Drawing.Point(464, 12);
            this.Minimise_Button.Name = "Minimise_Button";
            this.Minimise_Button.Size = new System.Drawing.Size(24, 28);
            this.Minimise_Button.TabIndex = 167;
            this.Minimise_Button.TabStop = false;
            this.Minimise_Button.Text = "-";
            this.Minimise_Button.UseVisualStyleBackColor = false;
            this.Minimise_Button.Click += new System.EventHandler(this.Minimise_Button_Click);
            // 
            // OpusForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(72)))), ((int)(((byte)(72)))), ((int)(((byte)(72)))));
            this.ClientSize = new System.Drawing.Size(500, 216);
            this.Controls.Add(this.Minimise_Button);
            this.Controls.Add(this.Device_TextBox);
            this.Controls.Add(this.Sim_TextBox);
            this.Controls.Add(this.Disable_Traffic_CheckBox);
            this.Controls.Add(this.Set_Defaults_Button);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.GPS_Input_Port_TextBox);
            this.Controls.Add(this.GPS_Output_Port_TextBox);
            this.Controls.Add(this.GPS_IP_Address_TextBox);
            this.Controls.Add(this.GPS_Mode_ComboBox);
            this.Controls.Add(this.Disable_Sim_CheckBox);
            this.Controls.Add(this.Minimised_CheckBox);
            this.Controls.Add(this.Logo_PictureBox);
            this.Controls.Add(this.Caption_TextBox);
            this.Controls.Add(this.Spy_Button);
            this.Controls.Add(this.Close_Button);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OpusForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Opus iPad / iPhone Backup Utility";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OpusForm_FormClosing);
            this.Load += new System.EventHandler(this.OpusForm_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OpusForm_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OpusForm_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OpusForm_MouseUp);
            this.Move += new System.EventHandler(this.OpusForm_Move);
            ((System.ComponentModel.ISupportInitialize)(this.Logo_PictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button Close_Button;
        private System.Windows.Forms.Button Spy_Button;
        private System.Windows.Forms.TextBox Caption_TextBox;
        private System.Windows.Forms.PictureBox Logo_PictureBox;
        private System.Windows.Forms.CheckBox Minimised_CheckBox;
        private System.Windows.Forms.CheckBox Disable_Sim_CheckBox;
        private System.Windows.Forms.ComboBox GPS_Mode_ComboBox;
        private System.Windows.Forms.TextBox GPS_Input_Port_TextBox;
        private System.Windows.Forms.TextBox GPS_Output_Port_TextBox;
        private System.Windows.Forms.TextBox GPS_IP_Address_TextBox;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button Set_Defaults_Button;
        private System.Windows.Forms.CheckBox Disable_Traffic_CheckBox;
        private System.Windows.Forms.TextBox Sim_TextBox;
        private System.Windows.Forms.TextBox Device_TextBox;
        private System.Windows.Forms.Button Minimise_Button;
    }
}
