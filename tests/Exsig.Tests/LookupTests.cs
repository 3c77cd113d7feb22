/*
 * Checks the library's static lookups: form and algorithm attributes read from enum values,
 * default colors, the OID-to-name map, a serializer round trip, the Base64, text and time helpers,
 * and that the bundled font and certificate store resources can be read.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Exsig.lib.rssp.exsig;
using lib.rssp.exsig;
using lib.rssp.exsig.pdf;
using Xunit;

namespace Exsig.Tests
{
    public class LookupTests
    {
        [Fact]
        public void FormsAlgorithmsAndColorsAreLookedUp()
        {
            Assert.Equal("CAdES-T", FormAttribute.Load(CAdESForm.T).ToString());
            Assert.True(FormAttribute.Load(PdfForm.LT).revocation);
            Assert.False(FormAttribute.Load(XmlForm.B).tsa);
            Assert.Equal("2.16.840.1.101.3.4.2.1", AlgorithmAttr.Load(Algorithm.SHA256).oid);
            // Round trip: the SHA384 attribute's OID maps back to its name through Utils.OIDMap.
            Assert.Equal("SHA384", Utils.OIDMap[AlgorithmAttribute.Load(Algorithm.SHA384).oid]);
            Assert.Equal(255, DefaultColorAttr.Load(DefaultColor.Red).R);
            Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255), DefaultColorAttr.LoadDrawingColor(DefaultColor.Blue));
        }

        public class Item
        {
            public string name;
            public List<int> values;
        }

        [Fact]
        public void XmlAndBase64RoundTrip()
        {
            // The '<' in the name checks that serializing escapes it and deserializing restores
            // it.
            Item item = Serializer.Deserialize<Item>(Serializer.Serialize(new Item { name = "a<b", values = new List<int> { 1, 2 } }));
            Assert.Equal("a<b", item.name);
            Assert.Equal(new[] { 1, 2 }, item.values);

            Assert.Equal("aGk=", Utils.Base64Encode("hi"));
            Assert.Equal(new byte[] { 0, 255 }, Utils.Base64Decode(Utils.Base64Encode(new byte[] { 0, 255 })));
            Assert.Equal("é", Utils.ByteArrayToString(Utils.StringToByteArray("é")));
            // 1000 milliseconds after the Unix epoch is one second, printed in UTC with an
            // explicit +00:00 offset.
            Assert.Equal("1970-01-01T00:00:01+00:00", Utils.TimeMilsToString(1000));
        }

        [Fact]
        public void BundledResourcesLoad()
        {
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, ResourceContainer.D_Arial[..4]);
            // The test fails only if this import throws; the imported certificates are not
            // inspected.
            new X509Certificate2Collection().Import(ResourceContainer.certStore, "password", X509KeyStorageFlags.DefaultKeySet);
        }
    }
}
