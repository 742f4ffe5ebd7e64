/*
 * Settings asset holding the two icon textures used by the editor, reached through a static
 * Instance. HasInstance is true only when an instance is set and its Awake has marked it loaded,
 * so callers can check it before reading the icons.
 */
using UnityEngine;

namespace NorvoLor.LAM
{
    public sealed class LAMEditorSettings : ScriptableObject
    {
        /// <summary>
        /// LAM GUID, not including the last '_'.
        /// </summary>
        private const string GUID = "36ce4cc03e7f99943b402502e4164709";
        
        private static LAMEditorSettings _Instance = null;

        /// <summary>
        /// Set by Awake; lets HasInstance tell a loaded instance from a reference to one not yet
        /// loaded.
        /// </summary>
        private bool _IsLoaded;

        [SerializeField]
        private Texture2D _AutoLayerIcon;

        [SerializeField]
        private Texture2D _MultiBrushIcon;

        /// <summary>
        /// Private, so code cannot create the settings with new.
        /// </summary>
        private LAMEditorSettings() { }

        private void Awake() {
            _IsLoaded = true;
        }

        public static LAMEditorSettings Instance {
            get {
                return _Instance;
            }
        }

        public static bool HasInstance {
            get {
                return _Instance != null && _Instance._IsLoaded;
            }
        }

        public Texture2D AutoLayerIcon {
            get { return _AutoLayerIcon; }
            set { _AutoLayerIcon = value; }
        }

        public Texture2D MultiBrushIcon {
            get { return _MultiBrushIcon; }
            set { _MultiBrushIcon = value; }
        }

    }

}
