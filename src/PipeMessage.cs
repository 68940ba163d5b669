/*
 * Converts pipe messages between text and an object holding an id, a revision and an ordered list
 * of name/value parameters. Parse cuts a string of concatenated messages into single ones and
 * builds each through the string constructor, which calls Unserialize. Serialize writes the same
 * Msg element layout that Unserialize reads.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BLECommServer
{
    class PipeMessage
    {
        string _id;
        string _rev;

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public string Rev
        {
            get
            {
                return _rev;
            }
        }

        /// <summary>
        /// Kept in insertion order, with duplicate names allowed; the Parameters getter returns
        /// this same list, so callers can change it directly.
        /// </summary>
        List<Tuple<string, string>> parameters = new List<Tuple<string, string>>();

        public List<Tuple<string, string>> Parameters
        {
            get
            {
                return parameters;
            }
        }

        public static List<PipeMessage> Parse(string input)
        {
            List<PipeMessage> returnValue = new List<PipeMessage>();
            // Splitting removes the "<Msg Id=" marker, so it is added back before each fragment is
            // parsed; two messages joined end to end give two fragments and two results.
            var messages = input.Split(new string[] { "<Msg Id=" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var message in messages)
            {
                returnValue.Add(new PipeMessage("<Msg Id=" + message));
            }

            return returnValue;
        }

        public PipeMessage(string msg)
        {
            Unserialize(msg);
        }

        public PipeMessage(string id, string rev)
        {
            _id = id;
            _rev = rev;
        }

        public void AddParameter(string name, string value)
        {
            parameters.Add(new Tuple<string, string>(name, value));
        }

        public bool Unserialize(string msg)
        {
            try
            {

                XmlDocument doc = new XmlDocument();
                parameters.Clear();
                msg = msg.Replace("<?xml version=\"1.0\"?>", "");
                doc.LoadXml(msg);
                // Only the first top-level node is read; if it is not named Msg, the call still
                // returns true with an empty parameter list.
                var msgNode = doc.ChildNodes[0];

                if (msgNode.Name == "Msg")
                {
                    _id = msgNode.Attributes["Id"].Value;
                    _rev = msgNode.Attributes["Rev"].Value;
                    foreach (XmlNode node in msgNode.ChildNodes)
                    {
                        AddParameter(node.Name, node.InnerXml);
                    }
                }
            }
            catch (Exception exc)
            {
                // A failed parse is logged and returns false. Parameters stay cleared, and the id
                // and revision keep whatever they held before.
                Console.WriteLine(exc);
                return false;
            }

            return true;
        }

        public string Serialize()
        {
            string serialized = "<Msg Id=\"" + _id + "\" Rev=\"" + _rev + "\">";
            foreach (var p in parameters)
            {
                serialized += string.Format("<{0}>{1}</{0}>", p.Item1, p.Item2);
            }
            serialized += "</Msg>";
            return serialized;
        }
    };
}
