using System.Xml.Serialization;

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
    [XmlInclude(typeof(CreateCustomerRequest))]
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

    public static class Utility
    {
        /// <summary>
        /// The object's XML form as UTF-8 bytes.
        /// </summary>
        public static byte[] SerializeObject<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
                return stream.ToArray();
            }
        }
    }
}
