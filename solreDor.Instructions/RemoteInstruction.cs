namespace solreDor.Instructions
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Selectors;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml;

    using solreDor.Instructions.WCFProxy;

    /// <summary>
    /// Sends an already serialized instruction string as is, instead of serializing Code.
    /// </summary>
    public class RemoteInstruction : RemoteOnTheFlyInstruction
    {

        public override List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>();
        }

        /// <summary>
        /// The DNS identity must match the name the server presents, or the secure channel is
        /// refused.
        /// </summary>
        public InstructionServerClient GetSecureClient(string url, string identity, string userName, string password)
        {
            var address = new EndpointAddress(new Uri(url), EndpointIdentity.CreateDnsIdentity(identity), new AddressHeader[] { });
            var wsHttpBinding = new WSHttpBinding
                                    {
                                        MaxReceivedMessageSize = int.MaxValue,
                                        ReaderQuotas =
                                            new XmlDictionaryReaderQuotas
                                                {
                                                    MaxDepth = 32,
                                                    MaxStringContentLength = int.MaxValue,
                                                    MaxArrayLength = 16384,
                                                    MaxBytesPerRead = 4096,
                                                    MaxNameTableCharCount = 16384
                                                }
                                    };

            // Message security carries the user name and password inside the SOAP message, so the
            // server certificate must validate against a trusted chain.
            wsHttpBinding.Security.Mode = SecurityMode.Message;
            wsHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;

            var cli = new InstructionServerClient(wsHttpBinding, address);
            cli.ClientCredentials.UserName.UserName = userName;
            cli.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
            cli.ClientCredentials.UserName.Password = password;

            return cli;
        }

        /// <summary>
        /// Whatever is in Instruction is sent unchanged; an empty string is sent as empty.
        /// </summary>
        public override string GetString()
        {
            return this.Instruction;
        }

    }
}
