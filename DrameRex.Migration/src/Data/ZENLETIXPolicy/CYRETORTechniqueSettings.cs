using System;
using System.Collections.Generic;
using System.Linq;
using DrameRex.Migration.Data.ZENLETIXPolicy.Enums;

namespace DrameRex.Migration.Data.ZENLETIXPolicy
{
    /// <summary>
    /// List of technique entries, kept at one entry per Technique value when built through
    /// SetTechnique.
    /// </summary>
    [Serializable()]
    public class CYRETORTechniqueSettings
    {
        /// <summary>
        /// Starts empty; the bool constructor or deserialization adds the default entries.
        /// </summary>
        public CYRETORTechniqueSettings()
        {
            Techniques = new List<CYRETORTechnique>();
        }

        public CYRETORTechniqueSettings(bool withDefaults) : this()
        {
            if (withDefaults) 
                InitializeDefaults();
        }

        public List<CYRETORTechnique> Techniques { get; set; }

        /// <summary>
        /// Insert-or-update keyed on Technique: adds the entry when absent, otherwise copies the
        /// six application flags onto the existing entry. The existing entry keeps its own
        /// AdvancedTechnique.
        /// </summary>
        private void SetTechnique(CYRETORTechnique technique)
        {
            // A loaded policy may leave the list null, so it is recreated before searching.
            if (Techniques == null)
                Techniques = new List<CYRETORTechnique>();
            // If the list already holds duplicates, only the first match is updated.
            var update = Techniques.FirstOrDefault(t => t.Technique == technique.Technique);
            if (null == update)
            {
                Techniques.Add(technique);
            }
            else
            {
                update.Browser = technique.Browser;
                update.ChromeBrowser = technique.ChromeBrowser;
                update.PdfReader = technique.PdfReader;
                update.Office = technique.Office;
                update.MediaPlayer = technique.MediaPlayer;
                update.Other = technique.Other;
            }
        }

        /// <summary>
        /// Because SetTechnique overwrites flags, deserialization runs this on an empty list and
        /// takes from it only the techniques that the loaded list lacks.
        /// </summary>
        private void InitializeDefaults()
        {
            if (null == Techniques)
                Techniques = new List<CYRETORTechnique>();
            // Missing entries are appended in this order, so a new list follows this sequence.
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_dep)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true, 
                Office = true,
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_ah)
            { 
                Browser = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_dah) 
            {
                Browser = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_baslr)
            {
                Office = true
            });
            // Entries with no initializer get every flag off, and an existing entry of that kind
            // is switched off too.
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_vb_disable));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l0_xmlhttp)
            {
                Browser = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_dep)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_wpm)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_piv)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true,
                Other = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_ropc32)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true,
                Other = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_ropc64)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true,
                Other = true
            });
            // The advanced techniques ropr32 and ropr64 default to all flags off, while dah and
            // xmlhttp default to Browser only.
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_ropr32));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l1_ropr64));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l2_caller)
            {
                Browser = true,
                ChromeBrowser = true,
                PdfReader = true,
                Office = true,
                MediaPlayer = true,
                Other = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_dll));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_vb_exec)
            {
                Browser = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_msgbox));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_javain));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_javaout));
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_javasock) 
            {
                Other = true
            });
            SetTechnique(new CYRETORTechnique(CyretorTechnique.l3_javacmd)
            {
                Other = true
            });
        }

        /// <summary>
        /// After loading, the list holds the stored entries as loaded, followed by the default entry
        /// of each technique above that they lack.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void InitializeDefaults(System.Runtime.Serialization.StreamingContext context)
        {
            var loaded = Techniques ?? new List<CYRETORTechnique>();
            Techniques = new List<CYRETORTechnique>();
            this.InitializeDefaults();
            Techniques = loaded.Concat(Techniques.Where(d => loaded.All(t => t.Technique != d.Technique))).ToList();
        }
    }
}
