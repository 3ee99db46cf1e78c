// Test deployment profile: the same Port and Routes as HomeTlsProfile.cs, pinned to the
// self-signed certificate in tests/gateway.pfx (made for the tests; no password). Built in place of
// the real profile with -p:TlsProfile=tests/HomeTlsProfile.cs.
public static class HomeTlsProfile
{
    public const int Port = 54443;
    public const string CertificateSha256 = "9EE5A1AF768EE472D61E333C957C0F431372CD27F33910D301BD4CBD6A20287B";
    public static readonly int[] Routes = new[] { 44405, 55901, 55902, 55919 };
}
