/*
 * Holds an alarm's text and sound as two plain string properties, each backed by a private field.
 */
using System.Xml.Serialization;

namespace Shared
{
    public class AgentAlarm
    {
        string _text;
        string _sound;

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public string Sound
        {
            get { return _sound; }
            set { _sound = value; }
        }
    }
}
