/*
 * Exercises the error-reporting engine through a callback that records the six arguments of every
 * report in a shared list instead of sending anything. Each test then checks what the engine
 * handed on, whether it handed anything on at all, and what RaiseError and ErrorResolved return.
 * The last test reads the engine's private tracking table by reflection to count its entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Solneno.NPoint.ErrorMessaging;
using Xunit;

namespace NPoint.Library.Tests
{
    public class ErrorMessagingEngineTests
    {
        /// <summary>
        /// Each callback call appends url, source, target, transaction, name and xml in that order;
        /// xUnit builds a new test-class instance per test, so the list starts empty in every test.
        /// </summary>
        private readonly List<string[]> _reports = new List<string[]>();

        /// <summary>
        /// callbackResult is what the recording callback returns, so a test can make delivery
        /// report failure; the name "Component" and id "component-1" given here reappear inside the
        /// recorded report.
        /// </summary>
        private ErrorMessagingEngine NewEngine(bool callbackResult = true)
        {
            return new ErrorMessagingEngine("localhost", 25, null, null, "ops@example.com", "component-1", "Component",
                false, false, 120000, (url, source, target, transaction, name, xml) =>
                {
                    _reports.Add(new[] { url, source, target, transaction, name, xml });
                    return callbackResult;
                });
        }

        [Fact]
        public void RaiseErrorHandsTheErrorXmlToTheB2BCallback()
        {
            string error = string.Empty;
            Exception cause = new InvalidOperationException("disk full");

            Assert.True(NewEngine().RaiseError(OperationType.DiskWrite, "/out", "Cannot write", "SaveFile", "A", null, "T-1", "http://localhost:5001/B2B", cause, ref error));

            string[] report = Assert.Single(_reports);
            // The target passed as null arrives as an empty string, and the fifth value is the
            // component name given to NewEngine.
            Assert.Equal(new[] { "http://localhost:5001/B2B", "A", string.Empty, "T-1", "Component" }, report[..5]);
            XElement xml = XElement.Parse(report[5]);
            Assert.Equal("ErrorAndSend", (string)xml.Element("et"));
            Assert.Equal("NPoint component Component ID: component-1", (string)xml.Element("es").Element("mc"));
            Assert.Equal("SaveFile", (string)xml.Element("es").Element("mn"));
            Assert.Equal("Cannot write", (string)xml.Element("eb").Element("ed"));
            Assert.Equal("disk full", (string)xml.Element("eb").Element("exm"));
        }

        [Fact]
        public void RaiseErrorWithoutAUrlReportsNothingAndAFailingCallbackDoesNotThrow()
        {
            string error = string.Empty;
            // An empty URL makes RaiseError skip the callback entirely, yet it still returns true.
            Assert.True(NewEngine().RaiseError(OperationType.B2B, "p", "m", "M", "A", "B", "T", string.Empty, null, ref error));
            Assert.Empty(_reports);

            // A callback that returns false neither throws nor turns the result false; the report
            // was still handed over once.
            Assert.True(NewEngine(callbackResult: false).RaiseError(OperationType.B2B, "p", "m", "M", "A", "B", "T", "http://localhost:5001/B2B", null, ref error));
            Assert.Single(_reports);
        }

        [Fact]
        public void ErrorResolvedOfAnUnsentErrorSendsNothing()
        {
            string error = string.Empty;
            ErrorMessagingEngine engine = NewEngine();
            engine.RaiseError(OperationType.Network, "host", "down", "M", "A", "B", "T", null, null, ref error);

            Assert.True(engine.ErrorResolved(OperationType.Network, "host", "up again", ref error));
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void AnErrorRaisedAgainWithOtherTextIsTrackedOnce()
        {
            string error = string.Empty;
            ErrorMessagingEngine engine = NewEngine();
            engine.RaiseError(OperationType.Network, "host", "down", "M", "A", "B", "T", null, null, ref error);
            engine.RaiseError(OperationType.Network, "host", "still down", "M", "A", "B", "T", null, null, ref error);
            // Two raises for the same operation and path but different message text leave one
            // entry, so the table is not keyed on the message; the non-generic IDictionary cast
            // avoids naming its key and value types.
            var table = (System.Collections.IDictionary)typeof(ErrorMessagingEngine).GetField("_errorOperations", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(engine);
            Assert.Equal(1, table.Count);
        }
    }
}
