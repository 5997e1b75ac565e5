/*
 * Maps device buttons to keystrokes sent to the focused window. addMapping parses a text rule such
 * as "f1=ctrl+a", converts the key list into SendKeys syntax, and stores it in the slot for that
 * button. handleButton later sends the stored string for a slot index, so mappings must be added
 * before the buttons are pressed.
 */
using System;
using System.Windows.Forms;

namespace TestSpMikeCtrl
{
    class SpeechMikeHotKeys
    {
      /// <summary>
      /// Slot indexes into _buttonMaps; MAPPED_BUTTON_COUNT sets the array size.
      /// </summary>
      public const int MAPPED_BUTTON_F1 = 0;
      public const int MAPPED_BUTTON_F2 = 1;
        public const int MAPPED_BUTTON_F3 = 2;
        public const int MAPPED_BUTTON_F4 = 3;
        public const int MAPPED_BUTTON_EOL = 4;
        public const int MAPPED_BUTTON_COUNT = 5;

        /// <summary>
        /// SendKeys prefix codes for the modifiers.
        /// </summary>
        public const string CODE_SHIFT = "+";
        public const string CODE_CTRL = "^";
        public const string CODE_ALT = "%";

        // Use a String instead of a Keys object
        // because Keys object is limited to 3 modifiers
        // and a single key. But we can do more with the
        // other keyboard functions and might want to us
        // a double click or sequence of keystrokes.
        // Example:   "ctrl + alt + f1"
        public string[] _buttonMaps = new string[MAPPED_BUTTON_COUNT];
        private IUserLoggable _logger;

        public SpeechMikeHotKeys(IUserLoggable logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Indexes outside 0..4 are ignored; SendWait blocks until the keystrokes have been
        /// processed.
        /// </summary>
        internal void handleButton(int mappedButtonIndex)
        {
            if ((mappedButtonIndex >= 0) && (mappedButtonIndex < _buttonMaps.Length))
            {
                String spec = _buttonMaps[mappedButtonIndex];
                SendKeys.SendWait(spec);
            }
        }

        /// <summary>
        /// Lowercases the whole rule first, so "F1=Ctrl+A" becomes "f1=ctrl+a", which is stored as
        /// "^a" in slot 0; a rule without exactly one '=' or with an unknown button name is logged
        /// and skipped. Adding the same button again replaces its previous mapping.
        /// </summary>
        internal void addMapping(String mapping)
        {
            mapping = mapping.ToLower();
            _logger.AppendLog("SpeechMikeHotKeys mapping = " + mapping);
            String[] pair = mapping.Split('=');
            if (pair.Length != 2)
            {
                _logger.AppendLog("ERROR - SpeechMikeHotKeys mapping INVALID!  " + mapping);
                return;
            }
            String mappedKeyName = pair[0];
            int idx = convertMappedButtonNameToIndex(mappedKeyName);
            if (idx < 0)
            {
                _logger.AppendLog("ERROR - SpeechMikeHotKeys mappedKey  " + mappedKeyName);
                return;
            }
            String hotKeyDescription = parseHotKeyDescription(pair[1]);
            _buttonMaps[idx] = hotKeyDescription;
        }

        private int convertMappedButtonNameToIndex(string mappedKeyName)
        {
            if (mappedKeyName == "f1") return MAPPED_BUTTON_F1;
            if (mappedKeyName == "f2") return MAPPED_BUTTON_F2;
            if (mappedKeyName == "f3") return MAPPED_BUTTON_F3;
            if (mappedKeyName == "f4") return MAPPED_BUTTON_F4;
            if (mappedKeyName == "eol") return MAPPED_BUTTON_EOL;
            return -1;
        }


        /// <summary>
        /// Turns "ctrl+alt+f1" into "^%{F1}": modifiers are collected in the order written, and the
        /// non-modifier key is appended last. Empty input, an "os" modifier, or no usable key gives
        /// null.
        /// </summary>
        private String parseHotKeyDescription(string spec)
        {
            String result = null;
            spec = spec.Trim();
            if (spec.Length == 0)
            {
                return null;
            }
            // String modifier key.
            // For example:  CTRL-A  would go char by char and close window
            // So use  ^a
            String[] keys = spec.Split('+');
            String keyPart = null;
            String adjustedSpec = "";
            foreach (String key in keys)
            {
                // A single character is used as the key as it is; if several keys are given, the
                // last one wins.
                if (key.Length == 1)
                {
                    keyPart = key;
                }
                else if (key == "space")
                {
                    keyPart = "{SPACE}";
                }
                else if (key.Length > 0 && key[0] == 'f')
                {
                    keyPart = "{" + key.ToUpper() + "}";
                }
                if (key == "alt")
                {
                    adjustedSpec += CODE_ALT;
                }
                else if (key == "shift")
                {
                    adjustedSpec += CODE_SHIFT;
                }
                else if (key == "ctrl")
                {
                    adjustedSpec += CODE_CTRL;
                }
                else if (key == "os")
                {
                    _logger.AppendLog("ERROR - os hotKey modifier not supported by C# - " + spec);
                    return null;
                }
            }
            // Modifiers without a key give null, so "ctrl+alt" stores nothing that could be sent.
            if (keyPart != null)
            {
                result = adjustedSpec + keyPart;
            }
            return result;
        }
    }
}
