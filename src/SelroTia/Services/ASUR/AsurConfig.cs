/*
 * Holds the addresses of the ASUR v5 endpoint and the signing and verifying services, plus the
 * login and password used for anonymous access.
 */
namespace SelroTia.Services.ASUR
{
    public class AsurConfig
    {
        public string AsurV5EndpointAddress { get; set; }

        public string SigningServiceUrl { get; set; }
        public string VerifyingServiceUrl { get; set; }


        public string AnonymousLogin { get; set; }
        public string AnonymousPassword { get; set; }
    }
}
