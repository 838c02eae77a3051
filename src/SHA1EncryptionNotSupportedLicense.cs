/*
 * A System.ComponentModel License that only holds the key, seat quantity and organization name
 * given at construction. Dispose has nothing to release.
 */
using System.ComponentModel;

class SHA1EncryptionNotSupportedLicense : License
{
    private string _licenseKey;
    private int _quantity;
    private string _organizationName;

    public SHA1EncryptionNotSupportedLicense(string licenseKey, int quantity, string organizationName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _organizationName = organizationName;
    }

    public override string LicenseKey => _licenseKey;
    public string OrganizationName => _organizationName;
    public int Quantity => _quantity;
    
    public override void Dispose()
    {
    }
}
