/*
 * Provides the shared run loop and helpers for background modules. Run calls the derived
 * ProcessAllTransactions repeatedly and sleeps _processInterval milliseconds between passes, until
 * ShutDown sets the flag and interrupts the run thread. Derived classes must supply _logger, the
 * interval through SetProcessInterval, and _requiredRights for ValidateDirectory. The error
 * helpers forward to the error messaging engine when one is given, format exception chains as
 * text, and build the compact error XML.
 */
using Solneno.NPoint.Configuration;
using Solneno.NPoint.ErrorMessaging;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using log4net;

namespace NPoint.ModuleInterface
{
	public abstract class NPointModuleBase : INPointModule
    {
        public const string TransactionBackupFolder = "Transaction backup";
        public const string BadTransactionFolder = @"Bad Transaction";
        protected ILog _logger;
        protected NPointSettingsCollection _settings;

        protected ErrorMessagingEngine _errorMessaging;

        /// <summary>
        /// Captured at construction, so ShutDown interrupts the thread that created the module. Run
        /// must be called on that same thread for the interrupt to reach its sleep.
        /// </summary>
        protected Thread _runThread = Thread.CurrentThread;


        /// <summary>
        /// Set by ShutDown and checked before each pass and before each sleep.
        /// </summary>
        protected bool _shutDown;
        /// <summary>
        /// Milliseconds, set by the derived SetProcessInterval.
        /// </summary>
        protected int _processInterval;

        /// <summary>
        /// ValidateDirectory compares each rule's Write bits against this. It stays at the default
        /// of no rights unless a derived class sets it.
        /// </summary>
        protected FileSystemRights _requiredRights;

        public NPointModuleBase(NPointSettingsCollection settings, ErrorMessagingEngine errorMessaging)
        {
            _settings = settings;
            _errorMessaging = errorMessaging;

            // This virtual call runs before the derived constructor body, so SetProcessInterval
            // can rely on _settings but not on fields the derived constructor assigns.
            SetProcessInterval();

        }

        public void ShutDown()
        {
            // _logger is never assigned in this class; a derived class must set it before ShutDown
            // or Run is used.
            _logger.Info("Received shutdown instruction");

            this._shutDown = true;

            // If the run thread is sleeping it wakes at once with ThreadInterruptedException.
            // Otherwise the interrupt stays pending and fires at the thread's next blocking wait.
            _runThread.Interrupt();

        }

        public bool ValidateDirectory(string directoryPath, bool isDirectoryValid)
        {
            bool _allowed = false;
            bool _denied = false;

            DirectoryInfo _directoryInfo = new DirectoryInfo(directoryPath);
            // GetAccessControl throws for a missing directory or one whose security cannot be
            // read, and those exceptions are not caught here.
            DirectorySecurity _directoryWriteAccessControl = _directoryInfo.GetAccessControl();

            if (_directoryWriteAccessControl == null)
            {
                return false;
            }

            // Both explicit and inherited rules are read, with identities as SecurityIdentifier
            // values. Which account a rule applies to is not checked.
            AuthorizationRuleCollection _fileAccessRules = _directoryWriteAccessControl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));

            if (_fileAccessRules == null)
            {
                return false;
            }


            // A rule counts when its rights masked to Write equal _requiredRights. Example with
            // _requiredRights = Write: an allow rule for FullControl contains all Write bits and
            // counts, while a read-only rule masks to nothing and is ignored. One matching deny
            // rule overrides any number of allow rules.
            foreach (FileSystemAccessRule _rule in _fileAccessRules)
            {
                //Requierd rights
                if ((FileSystemRights.Write & _rule.FileSystemRights) == _requiredRights)
                {
                    //Access allowed
                    if (_rule.AccessControlType == AccessControlType.Allow)
                    {
                        _allowed = true;
                    }
                    //Access denied
                    else if (_rule.AccessControlType == AccessControlType.Deny)
                    {
                        _denied = true;
                    }
                }
            }

            //Allowed and not denied
            return (_allowed && !_denied);
        }

        /// <summary>
        /// One processing pass. It may return early, or be interrupted, when ShutDown is called.
        /// </summary>
        abstract protected void ProcessAllTransactions();
        abstract protected void SetProcessInterval();

        public void Run()
        {
            _logger.Info("Running module");

            // Shutdown is checked only between passes, so a pass that is running finishes unless
            // it reacts to the interrupt itself.
            while (!_shutDown)
            {
                ProcessAllTransactions();

                //if there is no shutdown signal - sleep.
                //INFO - ProcessAllTransactions might have been interrupted to exit process.
                if (!_shutDown)
                {
                    // An interrupt during the sleep only ends the sleep; the loop condition then
                    // sees _shutDown and exits.
                    try
                    {
                        TimeSpan _processTimeSpan = TimeSpan.FromMilliseconds(_processInterval);
                        _logger.Info(string.Format("Processing ended, will now sleep for {0}", _processTimeSpan.ToString("c")));
                        Thread.Sleep(_processInterval);
                    }
                    catch (ThreadInterruptedException)
                    {
                        _logger.Info("Thread interrupted, exiting sleep mode");
                    }
                }
            }

            _logger.Info("Shutting down");

        }

        /// <summary>
        /// Does nothing without an error messaging engine. A failed send is only logged, never
        /// thrown.
        /// </summary>
        protected void ReportError(OperationType errorOperation, string errorParameter, string message, string methodName, string sourceID, string targetID, string transactionID, string b2bUrl, Exception e)
        {
            if (_errorMessaging == null)
            {
                return;
            }

            string _error = string.Empty;

            if (!_errorMessaging.RaiseError(errorOperation, errorParameter, message, methodName, sourceID, targetID, transactionID, b2bUrl, e, ref _error))
            {
                _logger.Error(string.Format("Failed sending error email. Email message: {0}. Error occurred: {1}", message, _error));
            }
        }

        /// <summary>
        /// Counterpart of ReportError: it tells the engine that the error condition is resolved,
        /// with the same null-engine and logging behaviour.
        /// </summary>
        protected void ReportSuccess(OperationType successOperation, string errorParameter, string message)
        {
            if (_errorMessaging == null)
            {
                return;
            }

            string _error = string.Empty;

            if (!_errorMessaging.ErrorResolved(successOperation, errorParameter, message, ref _error))
            {
                _logger.Error(string.Format("Failed sending resolve message. Email message: {0}. Error occurred: {1}", message, _error));
            }
        }

        protected string CatFullExceptionToError(string errorMessage, Exception e)
        {
            StringBuilder _errorBuilder = new StringBuilder();

            _errorBuilder.Append(errorMessage);

            // Walks the InnerException chain from the outer exception inward, appending each
            // message followed by its stack trace on separate lines. Example: an exception
            // wrapping one inner exception yields errorMessage, then the outer message and stack,
            // then the inner message and stack.
            do
            {
                _errorBuilder.Append(Environment.NewLine);
                _errorBuilder.Append(string.Format("{0}{1}{2}", e.Message, Environment.NewLine, e.StackTrace));
                _errorBuilder.Append(Environment.NewLine);

                e = e.InnerException;
            }
            while (e != null);

            return _errorBuilder.ToString();

        }

        protected string GetErrorXml(string siteID, string errorDesc, string exceptionMessage, string exceptionStack, ErrorType errType, string methodName, string methodClass)
        {
            // The element names stay as these short tags. d holds the local time formatted with
            // the current culture, and et holds the ErrorType name. XElement escapes the text
            // values, so messages containing < or & stay well-formed.
            return new XElement("e",
                                    new XElement("d", DateTime.Now.ToString()),
                                    new XElement("et", errType.ToString()),
                                    new XElement("es",
                                        new XElement("mc", methodClass),
                                        new XElement("mn", methodName)
                                        ),
                                    new XElement("eb",
                                        new XElement("ed", errorDesc),
                                        new XElement("exm", exceptionMessage),
                                        new XElement("exst", exceptionStack)
                                        )
                                    ).ToString();
        }

        /// <summary>
        /// Sleeps like Thread.Sleep but treats an interrupt from ShutDown as an early wake-up
        /// instead of an exception, so callers should check _shutDown afterwards.
        /// </summary>
        protected void SleepWaitInterrupt(int millisecondsToSleep)
        {
            try
            {
                Thread.Sleep(millisecondsToSleep);
            }
            catch (ThreadInterruptedException)
            {
                _logger.Info("Thread interrupted, exiting sleep mode");
            }
        }
    }
}
