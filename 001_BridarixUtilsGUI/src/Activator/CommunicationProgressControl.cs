/*
 * Shows communication progress as the background colour of a sunken panel filling the control:
 * gray offline, light blue while communicating, light green on success and red on failure. State
 * is write-only, and ActivationOnlineControl sets it from the UI thread as its request advances.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Bridarix.Utils.GUI.Activator
{
	public class CommunicationProgressControl : System.Windows.Forms.UserControl
	{
		public enum CommunicationProgessState { cpsOffline, cpsCommunicating, cpsSuccess, cpsFailure };

		private System.Windows.Forms.Panel panelBorder;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public CommunicationProgressControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            // In the designer the initial state is not applied, so the panel keeps its default
            // colour there; at run time it starts gray.
            if (DesignHelper.IsDesigning())
                return;
            
            State = CommunicationProgessState.cpsOffline;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public CommunicationProgessState State
		{
			set
			{
				// A value outside the four members leaves the colour unchanged.
				switch (value)
				{
					case CommunicationProgessState.cpsOffline: panelBorder.BackColor = Color.Gray; break;
					case CommunicationProgessState.cpsCommunicating: panelBorder.BackColor = Color.LightBlue; break;
					case CommunicationProgessState.cpsSuccess: panelBorder.BackColor = Color.LightGreen; break;
					case CommunicationProgessState.cpsFailure: panelBorder.BackColor = Color.Red; break;
				}
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.panelBorder = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panelBorder
            // 
            this.panelBorder.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelBorder.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelBorder.Location = new System.Drawing.Point(0, 0);
            this.panelBorder.Name = "panelBorder";
            this.panelBorder.Size = new System.Drawing.Size(150, 16);
            this.panelBorder.TabIndex = 0;
            // 
            // CommunicationProgressControl
            // 
            this.Controls.Add(this.panelBorder);
            this.Name = "CommunicationProgressControl";
            this.Size = new System.Drawing.Size(150, 16);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
