/*
 * A modal dialog that edits one Account flag. The constructor copies NotPromptOnStart into the
 * checkbox, and clicking OK writes the checkbox state back to that same account. Labels and fonts
 * are looked up from StringTable.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EmbeddedResources;

namespace Lorrevo.EmailSync
{
    public class SettingsForm : Form
    {
        readonly Account account;

        private IContainer components;
        private CheckBox cbNotPrompt;
        private Button btOK;
        private Button btCancel;

        public SettingsForm()
        {
            InitializeComponent();
        }

        public SettingsForm(Account accountInfo)
        {
            InitializeComponent();

            account = accountInfo;
            cbNotPrompt.Checked = account.NotPromptOnStart;
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            // Only OK writes back. Cancel has no Click handler, so closing with Cancel leaves the
            // account's earlier value unchanged.
            account.NotPromptOnStart = cbNotPrompt.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            cbNotPrompt = new CheckBox();
            btOK = new Button();
            btCancel = new Button();
            SuspendLayout();
            // 
            // cbNotPrompt
            // 
            cbNotPrompt.AutoSize = true;
            cbNotPrompt.Font = new Font(StringTable.GetString(5379), 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            cbNotPrompt.Location = new Point(25, 33);
            cbNotPrompt.Name = StringTable.GetString(25578);
            cbNotPrompt.Size = new Size(307, 17);
            cbNotPrompt.TabIndex = 2;
            cbNotPrompt.Text = StringTable.GetString(25601);
            cbNotPrompt.UseVisualStyleBackColor = true;
            // 
            // btOK
            // 
            btOK.DialogResult = DialogResult.OK;
            btOK.Font = new Font(StringTable.GetString(5379), 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btOK.Location = new Point(77, 78);
            btOK.Name = StringTable.GetString(4650);
            btOK.Size = new Size(75, 23);
            btOK.TabIndex = 4;
            btOK.Text = StringTable.GetString(4659);
            btOK.UseVisualStyleBackColor = true;
            btOK.Click += new EventHandler(btOK_Click);
            // 
            // btCancel
            // 
            btCancel.DialogResult = DialogResult.Cancel;
            btCancel.Font = new Font(StringTable.GetString(5379), 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btCancel.Location = new Point(188, 78);
            btCancel.Name = StringTable.GetString(4620);
            btCancel.Size = new Size(75, 23);
            btCancel.TabIndex = 5;
            btCancel.Text = StringTable.GetString(4637);
            btCancel.UseVisualStyleBackColor = true;
            // 
            // SettingsForm
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(344, 136);
            Controls.Add(btCancel);
            Controls.Add(btOK);
            Controls.Add(cbNotPrompt);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = StringTable.GetString(27916);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = StringTable.GetString(15979);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
