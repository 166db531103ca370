/*
 * The test writes a small XSD to the temp folder: a Deklaracja holding a string Podmiot and a
 * decimal Kwota. It expects ValidateXmlWithSchema_ to accept TestData's document. It expects E06
 * with Kwota in the details when the amount is not a number. It expects E08 when the schema file
 * does not exist.
 */
using System.IO;
using Xunit;

namespace eDeklaracjeLibrary.Tests
{
    public class SchemaTests
    {
        const string Schema = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"Deklaracja\"><xs:complexType><xs:sequence>"
            + "<xs:element name=\"Podmiot\" type=\"xs:string\"/><xs:element name=\"Kwota\" type=\"xs:decimal\"/>"
            + "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        [Fact]
        public void DocumentIsCheckedAgainstTheSchema()
        {
            string schemaPath = Path.Combine(Path.GetTempPath(), "deklaracja-test.xsd");
            File.WriteAllText(schemaPath, Schema);
            int error;
            string details;

            Assert.True(eDeklaracje_Class.ValidateXmlWithSchema_(schemaPath, TestData.Document_B64, out error, out details), details);

            // "sto" is not a valid xs:decimal, so only Kwota breaks the schema.
            string invalid = TestData.B64(TestData.Document.Replace(">100<", ">sto<"));
            Assert.False(eDeklaracje_Class.ValidateXmlWithSchema_(schemaPath, invalid, out error, out details));
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E06_DokumentXMLNiePrzeszedlWalidacji, error);
            Assert.Contains("Kwota", details);

            Assert.False(eDeklaracje_Class.ValidateXmlWithSchema_(schemaPath + ".missing", TestData.Document_B64, out error, out details));
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E08_NiepoprawnySchemaUrl, error);
        }
    }
}
