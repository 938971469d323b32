using System;
using DrameRex.Migration.Data.ZENLETIXPolicy.Enums;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// One technique entry with flags per application category; a new entry starts with Technique
    /// None and every flag off.
    /// </summary>
    [Serializable()]
    public class CYRETORTechnique
    {

        public CYRETORTechnique()
        {
            Technique = CyretorTechnique.None;
            Browser = false;
            ChromeBrowser = false;
            PdfReader = false;
            Office = false;
            MediaPlayer = false;
            Other = false;
        }

        public CYRETORTechnique(CyretorTechnique technique)
            : this()
        {
            this.Technique = technique;
        }

        /// <summary>
        /// Only these four techniques count as advanced; every other value returns false.
        /// </summary>
        public static bool IsAdvancedTechnique(CyretorTechnique technique)
        {
            return CyretorTechnique.l0_dah == technique ||
                CyretorTechnique.l0_xmlhttp == technique ||
                CyretorTechnique.l1_ropr32 == technique ||
                CyretorTechnique.l1_ropr64 == technique;
        }

        public CyretorTechnique Technique { get; set; }
        /// <summary>
        /// No constructor sets this and SetTechnique never copies it, so it stays 0 unless set
        /// directly or loaded.
        /// </summary>
        public int AdvancedTechnique { get; set; }
        public bool Browser { get; set; }
        public bool ChromeBrowser { get; set; }
        public bool PdfReader { get; set; }
        public bool Office { get; set; }
        public bool MediaPlayer { get; set; }
        public bool Other { get; set; }
    }
}
