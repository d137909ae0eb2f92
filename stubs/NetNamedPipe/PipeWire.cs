/*
 * Stand-in part: the wire format of the named-pipe control channel, shared by the CoreWCF pipe
 * host stand-in (stubs/CoreWCF) and the System.ServiceModel.NetNamedPipeBinding client stand-in
 * (stubs/NetNamedPipe, also compiled into the Mono Configuration Manager).
 * A net.pipe address names a local pipe (System.IO.Pipes) after its path without the slashes at
 * its ends, so net.pipe://localhost/NPointReader and net.pipe://localhost/NPointReader/ are one pipe.
 * One call per connection, written with BinaryWriter (UTF-8):
 *   request: operation name, argument count, then per argument a has-value flag and its text;
 *   reply (two-way operations only): success flag, has-value flag and the result text, or the
 *   fault text when the call failed. A one-way operation gets no reply: the host closes the
 *   connection as soon as it has read the request.
 * Values travel as XML schema text (XmlConvert), the form the callers' contracts use.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Xml;

namespace NetNamedPipe
{
    internal static class PipeWire
    {
        public static string PipeName(Uri address)
        {
            return address.AbsolutePath.Trim('/').Replace('/', '.');
        }

        public static void WriteRequest(Stream stream, string operation, string[] arguments)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(operation);
            writer.Write(arguments.Length);
            foreach (string argument in arguments)
            {
                WriteValue(writer, argument);
            }
            writer.Flush();
        }

        public static string[] ReadRequest(Stream stream, out string operation)
        {
            BinaryReader reader = new BinaryReader(stream);
            operation = reader.ReadString();
            string[] arguments = new string[reader.ReadInt32()];
            for (int i = 0; i < arguments.Length; i++)
            {
                arguments[i] = ReadValue(reader);
            }
            return arguments;
        }

        public static void WriteReply(Stream stream, bool success, string value)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(success);
            WriteValue(writer, value);
            writer.Flush();
        }

        /// <summary>Returns false when the host closed the connection without a reply (one-way).</summary>
        public static bool ReadReply(Stream stream, out bool success, out string value)
        {
            int first = stream.ReadByte();
            success = first == 1;
            value = null;
            if (first < 0)
            {
                return false;
            }
            value = ReadValue(new BinaryReader(stream));
            return true;
        }

        public static string ToText(object value)
        {
            if (value == null) return null;
            if (value is bool) return XmlConvert.ToString((bool)value);
            if (value is IFormattable) return ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object FromText(string text, Type type)
        {
            if (text == null || type == typeof(string)) return text;
            if (type == typeof(bool)) return XmlConvert.ToBoolean(text);
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a blocking pipe step; past the timeout the stream is closed and TimeoutException thrown.</summary>
        public static void Within(TimeSpan timeout, Stream stream, string what, Action step)
        {
            Task task = Task.Run(step);
            bool finished;
            try
            {
                finished = task.Wait(timeout);
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
            if (!finished)
            {
                stream.Dispose();
                throw new TimeoutException(what + " did not complete within " + timeout + ".");
            }
        }

        private static void WriteValue(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        private static string ReadValue(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
