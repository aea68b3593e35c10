/*
 * Holds one editable critical region of a ped damage entry for a WPF grid. Its four text
 * properties raise PropertyChanged, so bound views refresh when an edit is applied, while
 * Archetype and ZoneKey are plain identifiers set once at load. The region's source XElement is
 * kept alongside, and IsChanceLocked reads it on each access to decide whether the chance may be
 * edited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace ArterialBleedoutModifier
{
    public class ArterialZone : INotifyPropertyChanged
    {
        // GTA V GHash/Jenkins hashes of the lock key names
        private static readonly HashSet<uint> LockedHashKeys = new HashSet<uint>
        {
            3424885018, 291437476, 428021639
        };

        public string Archetype { get; set; }
        public string ZoneKey { get; set; }
        
        private string _bleedoutChancePercent;
        public string BleedoutChancePercent 
        {
            get => _bleedoutChancePercent;
            set { _bleedoutChancePercent = value; OnPropertyChanged(); }
        }
        
        private string _damageInfoFlags;
        public string DamageInfoFlags 
        {
            get => _damageInfoFlags;
            set { _damageInfoFlags = value; OnPropertyChanged(); }
        }

        private string _damageModifier;
        public string DamageModifier 
        {
             get => _damageModifier;
             set { _damageModifier = value; OnPropertyChanged(); }
        }
        
        private string _bleedoutType;
        public string BleedoutType 
        {
            get => _bleedoutType;
            set { _bleedoutType = value; OnPropertyChanged(); }
        }
        
        /// <summary>
        /// Walks XmlElement down to BleedoutChanceIfEnabledLockKey and then Hash, and parses the
        /// Hash text as a decimal uint. A missing element at any step, or text that does not parse
        /// (such as a hex or negative number), yields false, so only a parsed value found in
        /// LockedHashKeys locks the chance.
        /// </summary>
        public bool IsChanceLocked
        {
            get
            {
                if (this.XmlElement == null) return false;
                var lockElem = this.XmlElement.Element("BleedoutChanceIfEnabledLockKey");
                if (lockElem == null) return false;
                
                var hashElem = lockElem.Element("Hash");
                if (hashElem == null) return false;
                
                if (uint.TryParse(hashElem.Value, out uint hashVal))
                {
                    return LockedHashKeys.Contains(hashVal);
                }
                return false;
            }
        }

        // Reference to the XML element so we can easily edit it when modified
        public XElement XmlElement { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling property, so each setter reports its own
        /// name without a string literal.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
