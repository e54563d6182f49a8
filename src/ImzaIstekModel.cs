/// <summary>
/// Plain holder of four settable strings: challenge, requestId, expectedTckn and authToken.
/// </summary>
public class ImzaIstekModel
{
    public string challenge { get; set; }
    public string requestId { get; set; }
    public string expectedTckn { get; set; }
    public string authToken { get; set; }
}
