namespace solreDor.Instructions.Server
{
    /// <summary>
    /// The actions a queued request can ask for.
    /// </summary>
    public static class ActionType
    {
        public const string CREATE_CUST = "CREATE_CUST";
    }

    /// <summary>
    /// A request read from the request queue; SoapAction says what it asks for.
    /// </summary>
    public class RequestBase
    {
        public string SoapAction;
    }

    public class CreateCustomerRequest : RequestBase
    {
        public Customer Customer;
    }

    public class Customer
    {
        public string CustomerID;
        public string FirstName;
        public string LastName;
    }
}

namespace Toolz
{
    using System.IO;
    using System.Text;
    using System.Xml.Serialization;

    public static class Utility
    {
        /// <summary>
        /// The object's XML form as UTF-8 bytes, without byte order mark.
        /// </summary>
        public static byte[] SerializeObject<T>(T obj)
        {
            var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            return stream.ToArray();
        }
    }
}
