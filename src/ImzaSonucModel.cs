/// <summary>
/// Plain result holder: a success flag and errorMessage, plus signatureBase64, certSerial,
/// signerName and appVersion strings.
/// </summary>
public class ImzaSonucModel
{
    public bool success { get; set; }
    public string signatureBase64 { get; set; }
    public string errorMessage { get; set; }
    public string certSerial { get; set; }
    public string signerName { get; set; }
    public string appVersion { get; set; }
}
