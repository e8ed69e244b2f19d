namespace CERTENROLLLib
{
    using System.Runtime.InteropServices;


    // Summary:
    //     Specifies the type of alternative name.
    [Guid("728AB348-217D-11DA-B2A4-000E7BBB2B09")]
    public enum AlternativeNameType
    {
        // Summary:
        //     Specifies that the type is unknown.
        XCN_CERT_ALT_NAME_UNKNOWN = 0,
        //
        // Summary:
        //     Specifies that the alternative name is an Abstract Syntax Notation (ASN) object
        //     identifier (OID) in dotted decimal form, followed by an equal sign (=) and
        //     a string value.
        XCN_CERT_ALT_NAME_OTHER_NAME = 1,
        //
        // Summary:
        //     Specifies Simple Mail Transfer Protocol (SMTP) email address.
        XCN_CERT_ALT_NAME_RFC822_NAME = 2,
        //
        // Summary:
        //     Specifies domain name system (DNS) name.
        XCN_CERT_ALT_NAME_DNS_NAME = 3,
        //
        // Summary:
        //     Specifies an X.400 address.
        XCN_CERT_ALT_NAME_X400_ADDRESS = 4,
        //
        // Summary:
        //     Specifies a DN value.
        XCN_CERT_ALT_NAME_DIRECTORY_NAME = 5,
        //
        // Summary:
        //     Specifies that the alternative name is an Electronic Data Interchange (EDI)
        //     party for which the name form has not yet been defined.
        XCN_CERT_ALT_NAME_EDI_PARTY_NAME = 6,
        //
        // Summary:
        //     Specifies uniform resource locator (URL).
        XCN_CERT_ALT_NAME_URL = 7,
        //
        // Summary:
        //     Specifies IP address.
        XCN_CERT_ALT_NAME_IP_ADDRESS = 8,
        //
        // Summary:
        //     Specifies a registered object identifier (OID).
        XCN_CERT_ALT_NAME_REGISTERED_ID = 9,
        //
        // Summary:
        //     Specifies a globally unique identifier (GUID).
        XCN_CERT_ALT_NAME_GUID = 10,
        //
        // Summary:
        //     Specifies a User Principle Name (UPN). This is used for smart card sign-in.
        XCN_CERT_ALT_NAME_USER_PRINCIPLE_NAME = 11
    }
}
