/// <summary>
/// Shared constants that both gateway ends use: the TLS port, the pinned certificate hash and the
/// permitted route ports.
/// </summary>
public static class HomeTlsProfile
{
    public const int Port = 54443;
    public const string CertificateSha256 = "8F814B94EA48D8AFFD11161C4B621CDCE266916D7F86D46B911B5B4C359034D0";
    public static readonly int[] Routes = new[] { 44405, 55901, 55902, 55919 };
}
