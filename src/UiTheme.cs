/*
 * Supplies the shared look of the Windows Forms UI: colors, animation durations, fonts and a
 * recursive styling pass over control trees. Fonts come from .ttf and .otf files under an Assets
 * folder and are registered with both GDI+ and GDI. Initialization is lazy: the font properties,
 * PackagedFontFiles, CreateFont and Apply all go through EnsureInitialized, which uses the
 * application base directory unless Initialize already ran with another directory. Once
 * initialized, later Initialize calls do nothing, whatever directory they pass. Mix blends two
 * colors channel by channel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolmeDor
{
    internal static class UiTheme
    {
        /// <summary>
        /// Guards Initialize so that concurrent first calls load fonts and build the three base
        /// fonts only once.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Fonts built from these families depend on the collection, and this static field keeps it
        /// alive for the whole process.
        /// </summary>
        private static readonly PrivateFontCollection PrivateFonts = new();
        /// <summary>
        /// Holds the full path of each file that was added without throwing. It only grows during
        /// the first Initialize.
        /// </summary>
        private static readonly List<string> LoadedFontFiles = new();
        private static bool initialized;

        internal const int HoverDuration = 170;
        internal const int CardDuration = 280;
        internal const int PreviewEnterDuration = 360;
        internal const int PreviewExitDuration = 420;
        internal const int SelectionDuration = 180;
        internal const int PressDuration = 95;
        internal const int StageDuration = 320;
        internal const int SheenDuration = 600;

        internal static Color WindowBackground { get; } = Color.FromArgb(14, 18, 22);
        internal static Color Surface { get; } = Color.FromArgb(18, 23, 28);
        internal static Color SurfaceRaised { get; } = Color.FromArgb(24, 30, 36);
        internal static Color SurfaceHover { get; } = Color.FromArgb(32, 39, 46);
        internal static Color SurfacePressed { get; } = Color.FromArgb(38, 45, 52);
        internal static Color TextPrimary { get; } = Color.FromArgb(232, 235, 238);
        internal static Color TextSecondary { get; } = Color.FromArgb(190, 196, 202);
        internal static Color TextDisabled { get; } = Color.FromArgb(100, 107, 114);
        internal static Color LineSubtle { get; } = Color.FromArgb(42, 50, 58);
        internal static Color Line { get; } = Color.FromArgb(108, 117, 126);
        internal static Color LineStrong { get; } = Color.FromArgb(190, 198, 207);
        internal static Color Selection { get; } = Color.FromArgb(205, 212, 219);
        internal static Color Card { get; } = Color.FromArgb(21, 26, 31);

        /// <summary>
        /// These stay null until Initialize assigns them, which is why the public properties call
        /// EnsureInitialized before returning them.
        /// </summary>
        private static Font bodyFont = null!;
        private static Font headingFont = null!;
        private static Font displayFont = null!;

        /// <summary>
        /// Flag 0x10 passed below is the GDI private-font flag, which makes the font visible only
        /// to this process. GDI-based drawing such as TextRenderer can then resolve the family as
        /// well.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);

        internal static Font BodyFont
        {
            get
            {
                EnsureInitialized();
                return bodyFont;
            }
        }

        internal static Font HeadingFont
        {
            get
            {
                EnsureInitialized();
                return headingFont;
            }
        }

        internal static Font DisplayFont
        {
            get
            {
                EnsureInitialized();
                return displayFont;
            }
        }

        internal static IReadOnlyList<string> PackagedFontFiles
        {
            get
            {
                EnsureInitialized();
                // This returns a read-only view of the live list, not a copy.
                return LoadedFontFiles.AsReadOnly();
            }
        }

        /// <summary>
        /// Each channel, alpha included, moves linearly from from toward to, with amount clamped to
        /// between 0 and 1 and results cut toward zero. For example, Surface (18,23,28) mixed with
        /// SurfaceHover (32,39,46) at 0.5 gives (25,31,37), and 1.5 acts like 1.
        /// </summary>
        internal static Color Mix(Color from, Color to, double amount)
        {
            amount = Math.Clamp(amount, 0.0, 1.0);
            return Color.FromArgb(
                (int)(from.A + ((to.A - from.A) * amount)),
                (int)(from.R + ((to.R - from.R) * amount)),
                (int)(from.G + ((to.G - from.G) * amount)),
                (int)(from.B + ((to.B - from.B) * amount)));
        }

        internal static void Initialize(string? baseDirectory = null)
        {
            lock (SyncRoot)
            {
                if (initialized) return;

                // A null baseDirectory falls back to the application base directory. Fonts are
                // searched only under its Assets subfolder.
                string root = Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory);
                var assetsRoot = Path.Combine(root, "Assets");
                LoadFontsFromDirectory(assetsRoot);

                // The three base fonts are 12, 15 and 28 points, all built from the same loaded
                // collection.
                bodyFont = CreateFontCore(UiFontRole.Body, 12f, FontStyle.Regular);
                headingFont = CreateFontCore(UiFontRole.Heading, 15f, FontStyle.Regular);
                displayFont = CreateFontCore(UiFontRole.Display, 28f, FontStyle.Regular);
                initialized = true;
            }
        }

        internal static Font CreateFont(UiFontRole role, float size, FontStyle style = FontStyle.Regular)
        {
            EnsureInitialized();
            return CreateFontCore(role, size, style);
        }

        /// <summary>
        /// Styles the parent before its children, depth-first. Controls added after this call are
        /// not restyled.
        /// </summary>
        internal static void Apply(Control root)
        {
            if (root is null) throw new ArgumentNullException(nameof(root));
            EnsureInitialized();
            ApplySingle(root);
            foreach (Control child in root.Controls)
                Apply(child);
        }

        /// <summary>
        /// Every control first gets the primary text color and the body font. The type-specific
        /// cases then set backgrounds. Text boxes, combo boxes and plain buttons also get flat
        /// styling.
        /// </summary>
        private static void ApplySingle(Control control)
        {
            control.ForeColor = TextPrimary;
            control.Font = BodyFont;
            switch (control)
            {
                case Form form:
                    form.BackColor = WindowBackground;
                    break;
                case TabPage tab:
                    tab.BackColor = WindowBackground;
                    break;
                case TextBoxBase text:
                    text.BackColor = Surface;
                    text.ForeColor = TextPrimary;
                    text.BorderStyle = BorderStyle.FixedSingle;
                    break;
                case ComboBox combo:
                    combo.BackColor = Surface;
                    combo.ForeColor = TextPrimary;
                    combo.FlatStyle = FlatStyle.Flat;
                    break;
                // An OutlinedButton skips this case and reaches the default branch, where it gets
                // the window background.
                case Button button when button is not OutlinedButton:
                    button.BackColor = Surface;
                    button.ForeColor = TextPrimary;
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = Line;
                    button.FlatAppearance.BorderSize = 1;
                    button.UseVisualStyleBackColor = false;
                    break;
                case Label:
                case RadioButton:
                case CheckBox:
                    control.BackColor = Color.Transparent;
                    break;
                default:
                    // These three types keep their own background, but they still receive the font
                    // and text color set above.
                    if (control is not PictureBox and not OutlinedPanel and not ThinProgressBar)
                        control.BackColor = WindowBackground;
                    break;
            }
        }

        /// <summary>
        /// The flag is read without the lock. Initialize checks it again inside the lock, so a race
        /// here only costs one extra lock.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!initialized)
                Initialize();
        }

        private static void LoadFontsFromDirectory(string assetsRoot)
        {
            if (!Directory.Exists(assetsRoot)) return;
            // The search recurses into all subfolders, and the extension check below keeps only
            // .ttf and .otf files.
            foreach (var file in Directory.EnumerateFiles(assetsRoot, "*", SearchOption.AllDirectories))
            {
                var extension = Path.GetExtension(file);
                if (!extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".otf", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // Files that throw ArgumentException or IOException are skipped without an
                    // error. The GDI call's return value is not checked, so a file GDI rejects is
                    // still listed once GDI+ has accepted it.
                    PrivateFonts.AddFontFile(file);
                    AddFontResourceEx(file, 0x010, IntPtr.Zero);
                    LoadedFontFiles.Add(Path.GetFullPath(file));
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// With no packaged families loaded, Body falls back to one installed system face, and
        /// Heading and Display to another. Otherwise the packaged family is used with the nearest
        /// available style.
        /// </summary>
        private static Font CreateFontCore(UiFontRole role, float size, FontStyle style)
        {
            var family = FindPrivateFamily(role);
            if (family is null)
            {
                return new Font(role == UiFontRole.Body ? "Segoe UI" : "Georgia", size, style, GraphicsUnit.Point);
            }

            var resolvedStyle = ResolveAvailableStyle(family, style);
            return new Font(family, size, resolvedStyle, GraphicsUnit.Point);
        }

        /// <summary>
        /// Body looks for one preferred family name, while Heading and Display share a second one.
        /// If the name is missing, the first family in the collection is used, so a single packaged
        /// family serves every role. Null means nothing was loaded.
        /// </summary>
        private static FontFamily? FindPrivateFamily(UiFontRole role)
        {
            var preferred = role == UiFontRole.Body ? "Forum" : "Cormorant Garamond";
            foreach (FontFamily family in PrivateFonts.Families)
            {
                if (family.Name.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                    return family;
            }

            return PrivateFonts.Families.Length > 0 ? PrivateFonts.Families[0] : null;
        }

        /// <summary>
        /// The fallback order is Regular, Bold, Italic, then Bold Italic. For example, asking for
        /// Bold from a family that has only Italic gives Italic.
        /// </summary>
        private static FontStyle ResolveAvailableStyle(FontFamily family, FontStyle requested)
        {
            if (family.IsStyleAvailable(requested)) return requested;
            foreach (var style in new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic })
            {
                if (family.IsStyleAvailable(style)) return style;
            }
            return FontStyle.Regular;
        }
    }
}
