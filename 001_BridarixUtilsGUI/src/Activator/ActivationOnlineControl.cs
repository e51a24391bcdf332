/*
 * Runs an online activation request on a background thread and shows its progress in a dialog. The
 * form's OnLoad starts the control, which builds a form-encoded body from the query parameters,
 * POSTs it to the configured URL and reads the reply as text, passing each status change to the UI
 * thread with Invoke. The reply goes to the caller's processing delegate on the UI thread; a null
 * result closes the form, while a returned message, like a network or unexpected error, is shown
 * as a failure and the Cancel button becomes a Close button. Init must be called before Start,
 * since the worker reads the fields it sets.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Bridarix.Utils.Net.Proxy;
using MemoQ.Controls;

namespace Bridarix.Utils.GUI.Activator
{
    public class ActivationOnlineControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Callbacks the host passes to Init; the control invokes each of them on the UI thread.
        /// </summary>
        public delegate void FailureDelegate();
        public delegate void CloseDelegate();
        /// <summary>
        /// Receives the response body and returns null on success, or an error message to show as a
        /// failure.
        /// </summary>
        public delegate string ProcessActivationResponseDelegate(string responseXml);

        private System.Windows.Forms.Label labelStatusVal;
        private System.Windows.Forms.Label labelStatus;
        private CommunicationProgressControl communicationProgressControl;
        private delegate void startThreadDelegate();
        /// <summary>
        /// Signatures for the methods the worker runs on the UI thread through Control.Invoke.
        /// </summary>
        private delegate void ThreadCompletelyFailedDelegate(string msg);
        private delegate void CommThreadExceptionDelegate(System.Exception e);
        private delegate void UpdateStatusDelegate(CommunicationProgressControl.CommunicationProgessState state);
        private delegate void UpdateStatusTextDelegate(string msg);
        private delegate void customUrlDelegate();

        /// <summary>
        /// Set by Init and read by the worker thread: target URL, form fields and the three
        /// callbacks.
        /// </summary>
        private string url;
        private Hashtable queryParams;
        private ProcessActivationResponseDelegate pard;
        private CloseDelegate cd;
        private FailureDelegate fd;
        /// <summary>
        /// Created by startThread; Cancel aborts and waits on it, so Cancel depends on Start having
        /// run.
        /// </summary>
        private Thread communicationThread;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sets the control's own Text; the status line the user reads is set through StatusText.
        /// </summary>
        public string TitleText
        {
            set { this.Text = value; }
        }

        public string StatusText
        {
            set { labelStatusVal.Text = value; }
        }

        public CommunicationProgressControl.CommunicationProgessState ProgressState
        {
            set { communicationProgressControl.State = value; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public ActivationOnlineControl()
        {
            InitializeComponent();
        }

        public void Init(string url, Hashtable queryParams, ProcessActivationResponseDelegate pard,
            CloseDelegate cd, FailureDelegate fd)
        {
            this.url = url;
            this.queryParams = queryParams;
            this.pard = pard;
            this.cd = cd;
            this.fd = fd;
        }

        public void Start()
        {
            startThread();
        }

        /// <summary>
        /// Aborts the worker and blocks the UI thread until it ends, then shows the cancelled
        /// status and the failure colour; the worker's abort handlers return without further UI
        /// updates, so these values stay.
        /// </summary>
        public void Cancel()
        {
            communicationThread.Abort();
            communicationThread.Join();
            labelStatusVal.Text = ActivatorRuntime.ActivationProvider.GetGuiString(
                "Project.ActivationOnlineForm.CommunicationCancelled");
            communicationProgressControl.State =
                CommunicationProgressControl.CommunicationProgessState.cpsFailure;
        }

        /// <summary>
        /// Sizes the children from the actual control size and only then anchors them, so later
        /// resizes keep the 4-pixel margins. At the designer size of 369 by 118, the status value
        /// starts at 76 and is 369 - 76 - 4 = 289 wide, the progress bar sits at 118 - 20 - 4 = 94,
        /// and the value label is 94 - 0 - 4 = 90 high.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            labelStatusVal.Left = labelStatus.Right;
            labelStatusVal.Width = this.Width - labelStatus.Right - 4;
            communicationProgressControl.Top = this.Height - communicationProgressControl.Height - 4;
            labelStatusVal.Height = communicationProgressControl.Top - labelStatusVal.Top - 4;

            communicationProgressControl.Width = this.Width - communicationProgressControl.Left - 4;

            labelStatusVal.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
            communicationProgressControl.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        }

        /// <summary>
        /// Runs on the UI thread through Invoke and shows an unexpected worker exception as a
        /// failure there; thrown, Invoke would raise it again on the worker and end the process.
        /// </summary>
        private void onCommThreadException(System.Exception e)
        {
            onThreadCompletelyFailed(e.Message);
        }

        /// <summary>
        /// Called from the worker through Invoke; they touch controls, so they must run on the UI
        /// thread.
        /// </summary>
        private void onUpdateStatusText(string msg)
        {
            labelStatusVal.Text = msg;
        }

        private void onUpdateStatus(CommunicationProgressControl.CommunicationProgessState state)
        {
            communicationProgressControl.State = state;
        }

        /// <summary>
        /// A new Thread is a foreground thread by default, so a running request keeps the process
        /// alive until it finishes, fails or times out.
        /// </summary>
        private void startThread()
        {
            communicationThread = new Thread(new ThreadStart(communicationThreadFunction));
            communicationThread.Start();
        }

        /// <summary>
        /// Shows the localized failure heading with the message on the next line, turns the
        /// indicator red, then lets the host react through the failure delegate when one was given.
        /// </summary>
        private void onThreadCompletelyFailed(string msg)
        {
            labelStatusVal.Text = ActivatorRuntime.ActivationProvider.GetGuiString(
                "Project.ActivationOnlineForm.CommunicationFailed");
            labelStatusVal.Text = labelStatusVal.Text + "\n" + msg;
            communicationProgressControl.State =
                CommunicationProgressControl.CommunicationProgessState.cpsFailure;

            if (fd != null)
                fd();
        }

        /// <summary>
        /// Called from the worker; Invoke waits until the UI thread has shown the failure, so the
        /// worker returns only afterwards.
        /// </summary>
        private void threadFail(string msg)
        {
            ThreadCompletelyFailedDelegate d = new ThreadCompletelyFailedDelegate(onThreadCompletelyFailed);
            this.Invoke(d, msg);
        }

        private void communicationThreadFunction()
        {
            try
            {
                // Builds key=value pairs joined by '&', encoding only the values; keys are used as
                // given, and keys and values must both be strings or the cast throws and the outer
                // handler reports it. Pairs follow the Hashtable's enumeration order, which need
                // not match insertion order, and an empty table sends an empty body.
                string queryString = "";
                IDictionaryEnumerator dictEnum = queryParams.GetEnumerator();

                bool first = true;

                while (dictEnum.MoveNext())
                {
                    if (!first)
                        queryString += "&";
                    queryString += (string)dictEnum.Key;
                    queryString += "=";
                    queryString += HttpUtility.UrlEncode((string)dictEnum.Value);
                    first = false;
                }
                // ContentLength below is the UTF-8 byte count of the body, not its character
                // count.
                byte[] requestData = UTF8Encoding.UTF8.GetBytes(queryString);

                HttpWebRequest request;
                try
                {
                    // A URL that cannot be parsed, or one whose scheme yields no HttpWebRequest
                    // (the 'as' gives null and the next line throws), ends here as an invalid-URL
                    // failure.
                    request = WebRequest.Create(url) as HttpWebRequest;
                    // Sends the body at once instead of first waiting for a 100-Continue reply.
                    request.ServicePoint.Expect100Continue = false;
                }
                catch (Exception)
                {
                    threadFail(
                        ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.InvalidUrl"));
                    return;
                }

                // The current user's default credentials are offered if the server asks for
                // authentication; the 30-second timeout covers getting the request stream and the
                // response.
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Method = "POST";
                request.ContentLength = requestData.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 30000; // ms

                UpdateStatusTextDelegate utd = new UpdateStatusTextDelegate(onUpdateStatusText);
                string msg = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.SendingRequest");

                // Status text and indicator are updated on the UI thread before any network I/O
                // starts.
                this.Invoke(utd, msg);

                UpdateStatusDelegate us = new UpdateStatusDelegate(onUpdateStatus);
                this.Invoke(us, CommunicationProgressControl.CommunicationProgessState.cpsCommunicating);
                // write
                try
                {
                    // Opening the request stream connects to the server, so a connection failure
                    // or timeout here is reported as a send failure.
                    using (Stream requestStream = request.GetRequestStream())
                        requestStream.Write(requestData, 0, requestData.Length);

                }
                catch (ThreadAbortException)
                {
                    return; // bye, impossible to continue here
                }
                catch (Exception)
                {
                    threadFail(ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.FailSendRequest"));
                    return;
                }



                msg = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.ReceivingResponse");
                this.Invoke(utd, msg);

                // read
                string response;
                try
                {
                    // GetResponse throws a WebException for error status codes as well as for
                    // network failures, so both end in the receive-failure branch.
                    HttpWebResponse httpResp = request.GetResponse() as HttpWebResponse;
                    // The request is logged verbosely only when logging has been set up.
                    if (Log.IsInitialized)
                        Log.WriteVerbose(ProxyHelper.GetLogForWebRequest(request));

                    Stream responseStream = httpResp.GetResponseStream();
                    // Reads the whole body as text with the reader's default encoding.
                    StreamReader stReader = new StreamReader(responseStream);
                    response = stReader.ReadToEnd();
                    responseStream.Close();
                    stReader.Close();
                }
                catch (ThreadAbortException)
                {
                    return; // bye, impossible to continue here
                }
                catch (Exception e)
                {
                    // Only a WebException carries request details to log; other errors are
                    // reported without a log entry.
                    WebException webException = e as WebException;
                    if (webException != null && Log.IsInitialized)
                        Log.WriteError(ProxyHelper.GetLogForWebRequestError(request, webException));

                    threadFail(ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.FailReceiveResponse"));
                    return;
                }

                // The indicator turns green as soon as the reply arrives, before pard checks it; a
                // message pard returns turns it red again through threadFail.
                msg = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.CommunicationFinished");
                this.Invoke(utd, msg);

                this.Invoke(us, CommunicationProgressControl.CommunicationProgessState.cpsSuccess);

                ProcessActivationResponseDelegate pard;
                pard = this.pard;
                // do not call the delegated method directly! As the method may open a form, the form as its parent handle
                // are for this thread (closing the form raises no problem, only programs with multi-instances share form 
                // close operation among threads). If the form is not closed, a problem can arise - e.g. after closing it 
                // in online activation and opening a license file in offline activation, sometimes the activation doesn't 
                // close after accepting the "activation successful" dialog.
                string resp = (string)this.Invoke(pard, response);
                // if the pard returned a failed value, we finished with errors in a different thread
                if (resp != null)
                {
                    // failure of building the web query string on the server (not the client)
                    threadFail(resp);
                    return;
                }
                // Reached only when pard returned null; the close delegate then runs on the UI
                // thread.
                CloseDelegate cd = this.cd;
                // do not call the delegated method directly! As the method may open a form, the form as its parent handle
                // are for this thread (closing the form raises no problem, only programs with multi-instances share form 
                // close operation among threads). If the form is not closed, a problem can arise - e.g. after closing it 
                // in online activation and opening a license file in offline activation, sometimes the activation doesn't 
                // close after accepting the "activation successful" dialog.
                if (cd != null)
                    this.Invoke(cd);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // Any other exception from the worker, such as a null queryParams or a non-string
                // parameter, is passed to the UI thread and shown as a failure; an abort reaching
                // the empty handler above is re-raised by the runtime after it, so the thread
                // simply ends.
                CommThreadExceptionDelegate cted = new CommThreadExceptionDelegate(onCommThreadException);
                this.Invoke(cted, e);
            }
        }

        private void InitializeComponent()
        {
            this.labelStatusVal = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.communicationProgressControl = new Bridarix.Utils.GUI.Activator.CommunicationProgressControl();
            this.SuspendLayout();
            // 
            // labelStatusVal
            // 
            this.labelStatusVal.Location = new System.Drawing.Point(76, 0);
            this.labelStatusVal.Name = "labelStatusVal";
            this.labelStatusVal.Size = new System.Drawing.Size(289, 90);
            this.labelStatusVal.TabIndex = 5;
            // 
            // labelStatus
            // 
            this.labelStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelStatus.Location = new System.Drawing.Point(0, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(76, 16);
            this.labelStatus.TabIndex = 4;
            this.labelStatus.Text = "Status";
            // 
            // CommunicationProgressControl
            // 
            this.communicationProgressControl.Location = new System.Drawing.Point(0, 94);
            this.communicationProgressControl.Name = "communicationProgressControl";
            this.communicationProgressControl.Size = new System.Drawing.Size(365, 20);
            this.communicationProgressControl.TabIndex = 3;
            // 
            // ActivationOnlineControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelStatusVal);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.communicationProgressControl);
            this.Name = "ActivationOnlineControl";
            this.Size = new System.Drawing.Size(369, 118);
            this.ResumeLayout(false);

        }
    }

    /// <summary>
    /// Dialog hosting the control and a single button that cancels the request, or closes the
    /// dialog after a failure.
    /// </summary>
    public class ActivationOnlineForm : System.Windows.Forms.Form
    {
        private ActivationOnlineControl activationOnlineControl;
        private System.Windows.Forms.Button btnCancel;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Localizes the texts after the designer has built the controls, then wires the control's
        /// close and failure callbacks to this form.
        /// </summary>
        public ActivationOnlineForm(string url, Hashtable queryParams,
            ActivationOnlineControl.ProcessActivationResponseDelegate pard)
        {
            InitializeComponent();
            ControlLocalizer.Instance.SetAllTexts(System.Reflection.Assembly.GetExecutingAssembly(), this);
            activationOnlineControl.Init(url, queryParams, pard,
                new ActivationOnlineControl.CloseDelegate(closeFromProcess),
                new ActivationOnlineControl.FailureDelegate(failFromProcess));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The request starts only once the form loads, when the control has the window handle that
        /// Invoke needs.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            activationOnlineControl.Start();
        }

        /// <summary>
        /// Disables the button first so a second click cannot reach Cancel; Cancel waits for the
        /// worker before the form closes. After a failure the same path runs with the worker
        /// already finished.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            btnCancel.Enabled = false;
            activationOnlineControl.Cancel();
            this.Close();
        }

        private void closeFromProcess()
        {
            this.Close();
        }

        /// <summary>
        /// Leaves the form open so the message can be read; the button now reads as Close and Enter
        /// triggers it.
        /// </summary>
        private void failFromProcess()
        {
            btnCancel.Text = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationOnlineForm.Button.Close");
            AcceptButton = btnCancel;
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.activationOnlineControl = new ActivationOnlineControl();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // activationOnlineControl
            // 
            this.activationOnlineControl.Location = new System.Drawing.Point(4, 8);
            this.activationOnlineControl.Name = "activationOnlineControl";
            this.activationOnlineControl.Size = new System.Drawing.Size(401, 104);
            this.activationOnlineControl.TabIndex = 0;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(318, 117);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(82, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ActivationOnlineForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(406, 146);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.activationOnlineControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActivationOnlineForm";
            this.ShowInTaskbar = false;
            this.Text = "Online activation";
            this.ResumeLayout(false);

        }
        #endregion

    }
}
