/*
 * One user's id, login, password and comment, stored as XML elements; the static lastId is shared
 * and not serialized.
 */
namespace Desktop.Classes
{
    public class User
    {
        [System.Xml.Serialization.XmlElement("id")]
        public uint m_Id;
        [System.Xml.Serialization.XmlElement("login")]
        public string m_Login;
        [System.Xml.Serialization.XmlElement("password")]
        public string m_Password;
        [System.Xml.Serialization.XmlElement("comment")]
        public string m_Comment;
        public static uint lastId = 0;
    }
}
