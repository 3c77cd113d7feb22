/*
 * Attaches RGB components to members of the DefaultColor enum and reads them back by reflection,
 * returning either an iTextSharp BaseColor or an opaque System.Drawing color.
 */
using System;
using System.Reflection;
using iTextSharp.text;
using Enum = System.Enum;

namespace lib.rssp.exsig.pdf
{
    public class DefaultColorAttr : Attribute
    {
        public DefaultColorAttr(int r,int g,int b)
        {
            this.r=r;this.b=b;this.g=g;
        }
        /// <summary>
        /// Looks up the enum member's field by name. A value with no named member, or a member
        /// without the attribute, makes the lookup throw.
        /// </summary>
        public static BaseColor Load(DefaultColor color)
        {
            var memInfo = typeof(DefaultColor).GetField(Enum.GetName(typeof(DefaultColor), color));
            var attribute = (DefaultColorAttr)memInfo.GetCustomAttribute(typeof(DefaultColorAttr));
            return new BaseColor(attribute.r, attribute.g, attribute.b);
        }
        
        public static System.Drawing.Color LoadDrawingColor(DefaultColor color)
        {
            var memInfo = typeof(DefaultColor).GetField(Enum.GetName(typeof(DefaultColor), color));
            var attribute = (DefaultColorAttr)memInfo.GetCustomAttribute(typeof(DefaultColorAttr));
            // An alpha of 255 makes the color fully opaque.
            return System.Drawing.Color.FromArgb(255, attribute.r, attribute.g, attribute.b);
        }
  
        public int r { get; set; }
        public int g { get; set; }
        public int b { get; set; }
    }
}
