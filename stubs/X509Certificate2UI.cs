// Stand-in for Windows' certificate selection dialog, which Mono does not implement.
// It answers as a user who picks the first certificate offered; compiled only off Windows.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        /// <summary>
        /// Takes the first certificate without asking, unlike Windows, whose dialog lets the user
        /// pick or cancel.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }
            return selected;
        }
    }
}
