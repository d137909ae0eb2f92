/*
 * Keeps a table of distinct errors raised by a service component and turns it into event-log
 * entries, a remote error report and batched email alerts. RaiseError logs the error, hands an XML
 * report to the optional callback and records the error once with a due time. A timer runs only
 * when email reporting is on; on each tick it emails every due, unsent entry and marks it sent.
 * ErrorResolved removes an entry and emails a resolution notice only after its alert went out, and
 * the B2B report path feeds its own success or failure back into the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml.Linq;


namespace Solneno.NPoint.ErrorMessaging {
    public class ErrorMessagingEngine {
        const string WindowsEventSource = "Solneno NPoint"; //Source Name
        private const double DEFAULT_INTERVAL = 120000.0; //2 minutes by default
        private const double MAX_INTERVAL = 24.0 * 3600.0 * 1000.0; //1 day
        private const double MIN_INTERVAL = 2.0 * 60.0 * 1000.0; //2 minutes
        private SmtpClient _mailClient;
        /// <summary>
        /// Maps each tracked error to its alert due time and a flag that turns true once the alert
        /// email has gone out; entries leave only through resolving an already-sent alert.
        /// </summary>
        private readonly Dictionary<NPointErrorMessage, KeyValuePair<DateTime, bool>> _errorOperations = new Dictionary<NPointErrorMessage, KeyValuePair<DateTime, bool>>();
        private String _nPointComponentID;
        private String _nPointComponentName;
        private String _recipientList;
        private Boolean _writeToWinLog;
        private Boolean _sendEmailReport;
        private Double _sendEmailTimeInterval;
        private DateTime _start;
        private readonly System.Timers.Timer _SendEmailTimer = new System.Timers.Timer();
        /// <summary>
        /// Optional reporting delegate, called with URL, source, target and transaction IDs,
        /// component name and error XML; a true result counts as success.
        /// </summary>
        private readonly Func<string, string, string, string, string, string, bool> _setErrorCallback;
        public ErrorMessagingEngine(String smtpServerAddress, int smtpServerPort, String userName, String password,
                                    String recipientList, String nPointComponentID, String nPointComponentName, Boolean writeToWindowsEventLog,
                                    Boolean sendEmailReport, Double sendEmailTimeInterval, Func<string, string, string, string, string, string, bool> setErrorCallback = null) {
            // SmtpClient rejects an out-of-range port with ArgumentOutOfRangeException, which is
            // surfaced as ArgumentException keeping the parameter name and inner exception.
            try { _mailClient = new SmtpClient(smtpServerAddress, smtpServerPort); }//Configure the SMTP
            catch (ArgumentOutOfRangeException E) { throw new ArgumentException(E.Message, E.ParamName, E); }
            _mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            _mailClient.UseDefaultCredentials = false;
            // Credentials are set only when both user name and password are non-empty; otherwise
            // mail is sent without authentication, since default credentials are turned off above.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                _mailClient.Credentials = new System.Net.NetworkCredential(userName, password);
            }
            _nPointComponentID = nPointComponentID;
            _nPointComponentName = nPointComponentName;
            _writeToWinLog = writeToWindowsEventLog;
            _recipientList = recipientList;
            _sendEmailReport = sendEmailReport;
            // Construction time is the base for every error's due time, see RaiseError.
            _start = DateTime.Now;
            // Values outside 2 minutes to 1 day fall back to the default: 30000 ms is below
            // MIN_INTERVAL so 120000 ms is used, while 600000 ms is kept.
            _sendEmailTimeInterval = sendEmailTimeInterval < MIN_INTERVAL || sendEmailTimeInterval > MAX_INTERVAL ? DEFAULT_INTERVAL : sendEmailTimeInterval; //if no valid interval then use the default (2 minutes)
            _setErrorCallback = setErrorCallback;

            // Without email reporting the timer never starts, so tracked errors are never emailed
            // and ErrorResolved never finds a sent entry to remove.
            if (_sendEmailReport)
            {
                _SendEmailTimer.Interval = _sendEmailTimeInterval;
                _SendEmailTimer.Elapsed += new System.Timers.ElapsedEventHandler(_SendEmailTimer_Elapsed);
                _SendEmailTimer.Start();
            }
        }

        /// <summary>
        /// Always returns true, whatever happens with the event log or the B2B report.
        /// </summary>
        public bool RaiseError(OperationType errorOperation, string errorParameter, string message, string methodName, string sourceID, string targetID, string transactionID, string b2bUrl, Exception e, ref string error) {
            WriteToWindowsEventLog(string.Format("{0} error: {1}{2}In: {3}", errorOperation.ToString(), message, Environment.NewLine, errorParameter));
            SetErrorInB2B(b2bUrl, message, methodName, sourceID, targetID, transactionID, e);
            NPointErrorMessage _NPointErrorMessage = new NPointErrorMessage(errorOperation, errorParameter, message);
            // A repeat of an already tracked error keeps the first entry, so its due time and sent
            // flag stay as they were and no second alert is queued. The due time is construction
            // time plus the interval, not raise time: with 120000 ms, an error raised five minutes
            // after start is already due at the next tick.
            lock (_errorOperations)
            {
                if (!_errorOperations.Keys.Contains(_NPointErrorMessage))
                    _errorOperations.Add(_NPointErrorMessage, new KeyValuePair<DateTime, bool>(_start.AddMilliseconds(_sendEmailTimeInterval), false));
            }
            return true;
        }

        /// <summary>
        /// Returns true when nothing was removed; otherwise returns the result of sending the
        /// resolution email, with failure text placed in error.
        /// </summary>
        public bool ErrorResolved(OperationType resolvedOperation, string errorParameter, string message, ref string error) {
            NPointErrorMessage _NPointErrorMessage = new NPointErrorMessage(resolvedOperation, errorParameter, message);
            NPointErrorMessage _tempNPointErrorMessage = null;
            lock (_errorOperations)
            {
                for (int i = 0; i < _errorOperations.Count; i++)
                {
                    _tempNPointErrorMessage = _errorOperations.Keys.ElementAt(i);
                    // Equals matches on operation type and parameter, so the resolving message need
                    // not equal the raised one.
                    if (_NPointErrorMessage.Equals(_tempNPointErrorMessage))
                    {
                        // Only an error whose alert was already emailed is removed and announced; an
                        // unsent one stays tracked and is still alerted when due.
                        if (_errorOperations[_tempNPointErrorMessage].Value)
                        {
                            // Returning right after Remove keeps the index loop from continuing over
                            // the shrunken collection.
                            _errorOperations.Remove(_tempNPointErrorMessage);
                            return SendEmail(String.Format("Resolved - {0} error in NPoint component {1} (ID {2})", resolvedOperation.ToString(), _nPointComponentName, _nPointComponentID),
                                message, ref error);
                        }
                    }
                }
            }

            return true;
        }

        private void _SendEmailTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // Stopping the timer while sending keeps a slow SMTP send from overlapping the next
            // Elapsed call, and restarting afterwards counts the next interval from the end of
            // this pass.
            _SendEmailTimer.Stop();
            PerformEmailSendByInterval();
            _SendEmailTimer.Start();
        }

        private void PerformEmailSendByInterval() {
            // The timer runs this on a pool thread while callers raise and resolve errors, so the
            // table is only touched under its lock, which also keeps mail sends one at a time.
            lock (_errorOperations)
            {
                // Loops over a snapshot copy so entries can be updated inside the loop.
                foreach (KeyValuePair<NPointErrorMessage, KeyValuePair<DateTime, bool>> pair in _errorOperations.ToList())
                {
                    if (!pair.Value.Value)
                    {
                        if (pair.Value.Key <= DateTime.Now)
                        {
                            string error = string.Empty;
                            // The flag is set only when the send succeeded, so a failed send is
                            // retried on the next tick; the send error text is discarded.
                            if (SendEmail(string.Format("{0} error in NPoint component {1} (ID {2})", pair.Key.OperationType.ToString(), _nPointComponentName, _nPointComponentID), pair.Key.Message, ref error))
                                _errorOperations[pair.Key] = new KeyValuePair<DateTime, Boolean>(pair.Value.Key, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same tracking as RaiseError but without the B2B call, so SetErrorInB2B can record its
        /// own failures without calling itself again.
        /// </summary>
        private bool InternalRaiseError(OperationType errorOperation, string errorParameter, string message) {
            WriteToWindowsEventLog(string.Format("{0} error: {1}{2}In: {3}", errorOperation.ToString(), message, Environment.NewLine, errorParameter));
            NPointErrorMessage _NPointErrorMessage = new NPointErrorMessage(errorOperation, errorParameter, message);
            lock (_errorOperations)
            {
                if (!_errorOperations.Keys.Contains(_NPointErrorMessage))
                    _errorOperations.Add(_NPointErrorMessage, new KeyValuePair<DateTime, bool>(_start.AddMilliseconds(_sendEmailTimeInterval), false));
            }
            return true;
        }

        /// <summary>
        /// Mirrors ErrorResolved for use by SetErrorInB2B, discarding any email error text.
        /// </summary>
        private bool InternalErrorResolved(OperationType resolvedOperation, string errorParameter, string message) {
            string error = string.Empty;
            NPointErrorMessage _NPointErrorMessage = new NPointErrorMessage(resolvedOperation, errorParameter, message);
            NPointErrorMessage _tempNPointErrorMessage = null;
            lock (_errorOperations)
            {
                for (int i = 0; i < _errorOperations.Count; i++)
                {
                    _tempNPointErrorMessage = _errorOperations.Keys.ElementAt(i);
                    if (_NPointErrorMessage.Equals(_tempNPointErrorMessage))
                    {
                        if (_errorOperations[_tempNPointErrorMessage].Value)
                        {
                            _errorOperations.Remove(_tempNPointErrorMessage);
                            return SendEmail(String.Format("Resolved - {0} error in NPoint component {1} (ID {2})", resolvedOperation.ToString(), _nPointComponentName, _nPointComponentID),
                                message, ref error);
                        }
                    }
                }
            }

            return true;
        }

        private bool SendEmail(string subject, string message, ref string error) {
            Boolean retVal = false;
            // The body is HTML, so line breaks become <br> tags to keep them in the mail.
            message = message.Replace(Environment.NewLine, "<br>");
            MailMessage mailMessage = null;
            try {
                mailMessage = new MailMessage();
                mailMessage.IsBodyHtml = true;
                mailMessage.From = new MailAddress("npoint@mailer.example");
                mailMessage.Subject = subject;
                mailMessage.Body = String.Format("<html><body><p align=\"left\"><font face=\"arial\">{0}</font></p></body></html>", message);
                // Recipients are separated by semicolons; an empty piece, such as one from a
                // trailing semicolon, makes MailAddress throw, and the method returns false here.
                foreach (String mailAddress in _recipientList.Split(';'))
                    mailMessage.To.Add(new MailAddress(mailAddress));
            }
            catch (Exception E) {
                mailMessage?.Dispose();
                error = CatFullExceptionToError("Error initializing email:", E);
                return false;
            }

            try {
                // Send errors are caught and returned as text in error, so callers only see false.
                _mailClient.Send(mailMessage);
                retVal = true;
            }
            catch (Exception E) {
                error = CatFullExceptionToError("Error sending mail", E);
            }
            finally {
                mailMessage.Dispose();
            }

            return retVal;
        }

        private void WriteToWindowsEventLog(string message) {
            // With logging disabled this is a silent no-op.
            if (!_writeToWinLog)
                return;

            try
            {
                // Checking and creating the source may need administrative rights; any failure
                // here or while writing is swallowed so logging never breaks the caller.
                if (!System.Diagnostics.EventLog.SourceExists(WindowsEventSource))
                    System.Diagnostics.EventLog.CreateEventSource(WindowsEventSource, "Application");

                System.Diagnostics.EventLog.WriteEntry(ErrorMessagingEngine.WindowsEventSource, message);
            }
            catch { }
        }

        private void SetErrorInB2B(string b2bUrl, string message, string methodName, string sourceID, string targetID, string transactionID, Exception e) {
            // Reporting is skipped without a callback or a URL.
            if (_setErrorCallback == null) return;

            if (String.IsNullOrEmpty(b2bUrl)) return;

            String errorXml = MakeB2BErrorXml(methodName, message, e);

            try
            {
                // Null IDs and component name are passed as empty strings.
                if (_setErrorCallback(b2bUrl, sourceID ?? string.Empty, targetID ?? string.Empty, transactionID ?? string.Empty, _nPointComponentName ?? string.Empty, errorXml))
                {
                    // Success clears earlier SetError failures and any Communication error that
                    // callers raised for this URL through RaiseError; each one emails a notice
                    // only if it had been alerted.
                    InternalErrorResolved(OperationType.ServerProcessing, "SetError", "Successfully called SetError on B2B");
                    InternalErrorResolved(OperationType.Communication, b2bUrl, "Successfully called SetError on B2B");

                }
                else
                    InternalRaiseError(OperationType.ServerProcessing, "SetError", "SetError on B2B returned false");
            }
            catch (Exception E)
            {
                // An exception from the callback is tracked with its full inner-exception chain as
                // the message.
                String error = CatFullExceptionToError("Exception calling SetError on B2B", E);
                InternalRaiseError(OperationType.ServerProcessing, "SetError", error);
            }
        }

        /// <summary>
        /// Builds the XML report: a root holding a timestamp, the fixed value ErrorAndSend, a
        /// source group with component name, ID and method name, and a body group with the message,
        /// exception message and stack trace, the last two empty when e is null.
        /// </summary>
        private String MakeB2BErrorXml(string methodName, string message, Exception e) {
            XDocument _xmlB2BError = new XDocument();
            XElement _xeRoot = new XElement("e");
            _xmlB2BError.Add(_xeRoot);

            // Local time, formatted day/month/year with a 24-hour clock.
            _xeRoot.Add(new XElement("d", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
            _xeRoot.Add(new XElement("et", "ErrorAndSend"));

            XElement xeErrSrc = new XElement("es");
            xeErrSrc.Add(new XElement("mc", String.Format("NPoint component {0} ID: {1}", _nPointComponentName, _nPointComponentID)));
            xeErrSrc.Add(new XElement("mn", methodName));
            _xeRoot.Add(xeErrSrc);

            XElement xeErrBody = new XElement("eb");
            xeErrBody.Add(new XElement("ed", message));
            xeErrBody.Add(new XElement("exm", e == null ? string.Empty : e.Message));
            xeErrBody.Add(new XElement("exst", e == null ? string.Empty : e.StackTrace));
            _xeRoot.Add(xeErrBody);

            return _xmlB2BError.ToString();
        }

        /// <summary>
        /// Expects a non-null exception, since the first pass reads it before any check. Each
        /// exception in the inner chain adds its message and stack trace: an exception with one
        /// inner exception gives the header followed by two blocks.
        /// </summary>
        private string CatFullExceptionToError(string errorMessage, Exception e) {
            StringBuilder _sb = new StringBuilder();
            _sb.Append(errorMessage);
            do
            {
                _sb.Append(Environment.NewLine);
                _sb.Append(String.Format("{0}{1}{2}", e.Message, Environment.NewLine, e.StackTrace));
                _sb.Append(Environment.NewLine);
                e = e.InnerException;

            }
            while (e != null);
            return _sb.ToString();
        }
    }
}
