/*
 * Attribute that tags members of the CAdESForm, OfficeForm, PdfForm and XmlForm enums with a
 * prefix, a name and the tsa, revocation and lta flags. The four Load overloads read it back from
 * an enum value by reflection, and ToString joins the prefix and the name.
 */
using System;

namespace lib.rssp.exsig
{
    #region Form attribute
    public class FormAttribute : Attribute
    {
        public string preifx;
        public string name;
        public bool tsa;
        public bool revocation;
        public bool lta;

        public FormAttribute()
        {
        }

        public FormAttribute(string preifx, string name, bool tsa, bool revocation, bool lta)
        {
            this.preifx = preifx;
            this.name = name;
            this.tsa = tsa;
            this.revocation = revocation;
            this.lta = lta;
        }
        /// <summary>
        /// Each overload finds the member's field by its name and returns the FormAttribute on it,
        /// or null if the member has none.
        /// </summary>
        public static FormAttribute Load(CAdESForm form)
        {
            return (FormAttribute)Attribute.GetCustomAttribute(typeof(CAdESForm).GetField(Enum.GetName(typeof(CAdESForm), form)), typeof(FormAttribute));
        }

        public static FormAttribute Load(OfficeForm form)
        {
            return (FormAttribute)Attribute.GetCustomAttribute(typeof(OfficeForm).GetField(Enum.GetName(typeof(OfficeForm), form)), typeof(FormAttribute));
        }

        public static FormAttribute Load(PdfForm form)
        {
            return (FormAttribute)Attribute.GetCustomAttribute(typeof(PdfForm).GetField(Enum.GetName(typeof(PdfForm), form)), typeof(FormAttribute));
        }

        public static FormAttribute Load(XmlForm form)
        {
            return (FormAttribute)Attribute.GetCustomAttribute(typeof(XmlForm).GetField(Enum.GetName(typeof(XmlForm), form)), typeof(FormAttribute));
        }

        /// <summary>
        /// Joins the two parts with a hyphen, so preifx "A" and name "B" give "A-B"; a null part is
        /// concatenated as an empty string.
        /// </summary>
        public override string ToString()
        {
            return preifx + "-" + name;
        }
    }
    #endregion
}
