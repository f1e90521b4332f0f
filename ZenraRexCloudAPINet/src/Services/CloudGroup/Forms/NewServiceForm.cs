/*
 * Shows a fixed-size modal picker. The constructor fills the list with the enabled services in a
 * fixed order, and OK and Cancel close the dialog through the DialogResult each one carries, with
 * Enter and Escape mapped to them.
 */
using System.Windows.Forms;

namespace ZenraRex.CloudAPINet.Services.CloudGroup.Forms
{
	/// <summary>
	/// Dialog to choose the kind of a new service. Lists the services the configuration
	/// enables; DialogResult OK means ServiceSelected holds the chosen one.
	/// </summary>
	public class NewServiceForm : Form
	{
		private System.ComponentModel.IContainer components = null;
		private ListBox services;
		private Button ok;
		private Button cancel;

		public CloudService ServiceSelected
		{
			get
			{
				return (CloudService)services.SelectedItem;
			}
		}

		public NewServiceForm(ServicesConfiguration configuration)
		{
			InitializeComponent();

			if (configuration.CloudGroupEnabled) services.Items.Add(CloudService.CloudGroup);
			if (configuration.SkyDriveEnabled) services.Items.Add(CloudService.SkyDrive);
			if (configuration.GoogleDriveEnabled) services.Items.Add(CloudService.GoogleDrive);
			if (configuration.DropboxEnabled) services.Items.Add(CloudService.Dropbox);
			if (configuration.BoxEnabled) services.Items.Add(CloudService.Box);
			// Preselecting the first entry keeps OK from returning with nothing chosen.
			if (services.Items.Count > 0) services.SelectedIndex = 0;
			// With no service enabled the list is empty and OK stays disabled, so the dialog can
			// only be cancelled.
			ok.Enabled = services.Items.Count > 0;
		}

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
			this.services = new System.Windows.Forms.ListBox();
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// services
			// 
			this.services.Location = new System.Drawing.Point(12, 12);
			this.services.Name = "services";
			this.services.Size = new System.Drawing.Size(260, 108);
			this.services.TabIndex = 0;
			// 
			// ok
			// 
			this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ok.Location = new System.Drawing.Point(116, 130);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.TabIndex = 1;
			this.ok.Text = "OK";
			// 
			// cancel
			// 
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(197, 130);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.TabIndex = 2;
			this.cancel.Text = "Cancel";
			// 
			// NewServiceForm
			// 
			this.AcceptButton = this.ok;
			this.CancelButton = this.cancel;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 165);
			this.Controls.Add(this.services);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NewServiceForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "New Service";
			this.ResumeLayout(false);

		}
	}
}
