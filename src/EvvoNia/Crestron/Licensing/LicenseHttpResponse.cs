namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Status code and body of the licence server's answer.</summary>
    public sealed class LicenseHttpResponse
    {
        public LicenseHttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public int StatusCode { get; }
        public string Body { get; }
    }
}
