/*
 * Holds UBL 2 XML namespace URIs as string constants, one per prefix: basic, aggregate and
 * extension components, core component types, and signature common, aggregate and basic
 * components. Being const, these values are copied into referencing code at compile time.
 */
namespace ZendeRix.Models.ZatcaModel;

public static class XML_Namespaces_OIOUBL2
{
    public const string CBC = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    public const string CAC = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public const string CCT = "urn:un:unece:uncefact:data:specification:CoreComponentTypeSchemaModule:2";
    public const string EXT = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    public const string SIG = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";
    public const string SAC = "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2";
    public const string SBC = "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2";
}
