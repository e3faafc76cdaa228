/*
 * Holds the shared colors, DPI scaling helpers, font choices and control factories the user
 * interface is built from. Pixel sizes are written at the 96 DPI baseline and passed through S or
 * Sf, which multiply by Scale. Fonts go through FontScale instead, because point sizes already
 * follow the system DPI. Font families are resolved once, on first use, by checking which
 * candidate is installed with a bold face. The factory methods return new, fully styled labels,
 * buttons and panels; several are built by adjusting the result of another factory.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PcCheck
{
    // Restrained neon-techno palette for a small internal IT utility: near-black surfaces,
    // one warm accent (amber).
    public static class Theme
    {
        /// <summary>
        /// Null until the matching family property first resolves a name, then reused for the rest
        /// of the process.
        /// </summary>
        private static string _headlineFamily;
        private static string _bodyFamily;
        public static readonly Color Background = ColorTranslator.FromHtml("#0d0f0f");
        public static readonly Color Surface = ColorTranslator.FromHtml("#151818");
        public static readonly Color SurfaceRaised = ColorTranslator.FromHtml("#1c2020");
        public static readonly Color Text = ColorTranslator.FromHtml("#f4f0e8");
        public static readonly Color Muted = ColorTranslator.FromHtml("#a8aaa5");
        public static readonly Color Line = ColorTranslator.FromHtml("#2c2f2f");
        public static readonly Color Accent = ColorTranslator.FromHtml("#f7ad43");
        public static readonly Color AccentHover = ColorTranslator.FromHtml("#ffbd59");
        public static readonly Color AccentText = ColorTranslator.FromHtml("#171717");
        public static readonly Color Support = ColorTranslator.FromHtml("#ff665f");
        public static readonly Color SupportDark = ColorTranslator.FromHtml("#d94c48");
        public static readonly Color Success = ColorTranslator.FromHtml("#6fcf97");
        public static readonly Color Track = ColorTranslator.FromHtml("#232727");

        /// <summary>
        /// A zero _scale means no override, so Scale falls back to the system factor. A zero
        /// _systemDpiFactor means the screen has not been measured yet.
        /// </summary>
        private static float _scale;
        private static float _systemDpiFactor;

        // Screen DPI as a factor of the 96 DPI design scale. Cached on first use.
        public static float SystemDpiFactor
        {
            get
            {
                // Measured from the screen device context: 144 DPI gives 1.5 and 96 DPI gives 1.0.
                // Only the first read measures; later reads return the cached value.
                if (_systemDpiFactor <= 0f)
                {
                    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        _systemDpiFactor = graphics.DpiX / 96f;
                    }
                }
                return _systemDpiFactor;
            }
        }

        // DPI scale factor. Defaults to the system DPI factor; it can be set to override it.
        public static float Scale
        {
            get
            {
                // Any value at or below zero, including the default, counts as no override, so
                // setting 0 restores the system factor.
                if (_scale > 0f)
                {
                    return _scale;
                }
                return SystemDpiFactor;
            }
            set
            {
                _scale = value;
            }
        }

        // Font scale relative to the system DPI factor. Fonts are POINT-sized, so the system
        // DPI already applies to them; only the remaining delta is needed.
        private static float FontScale
        {
            // With no override this is 1, because point sizes are already scaled by the system.
            // Overriding Scale to 2.0 on a 144 DPI screen gives 2.0 / 1.5, so a 9 pt font is
            // created at 12 pt.
            get { return Scale / SystemDpiFactor; }
        }

        // Scales a baseline pixel value (defined at 96 DPI) by the active DPI factor.
        public static int S(int pixels)
        {
            // Math.Round rounds halves to even: S(6) at 1.5 is 9, while S(3) at 1.5 is 4.5 and
            // rounds to 4.
            return (int)Math.Round(pixels * Scale);
        }

        // Float variant for pixel values such as tracking.
        public static float Sf(float pixels)
        {
            // Not rounded, so a tracking of 2.2 at scale 1.25 stays 2.75.
            return pixels * Scale;
        }

        // Space Grotesk when installed, Segoe UI otherwise.
        public static string HeadlineFamily
        {
            get
            {
                if (_headlineFamily == null)
                {
                    _headlineFamily = FirstInstalled(new string[] { "Space Grotesk", "Segoe UI" });
                }
                return _headlineFamily;
            }
        }

        // Manrope when installed, Segoe UI otherwise.
        public static string BodyFamily
        {
            get
            {
                if (_bodyFamily == null)
                {
                    _bodyFamily = FirstInstalled(new string[] { "Manrope", "Segoe UI" });
                }
                return _bodyFamily;
            }
        }

        // First family that is installed (and actually has a bold face); "Segoe UI" otherwise.
        private static string FirstInstalled(string[] families)
        {
            foreach (string family in families)
            {
                try
                {
                    using (FontFamily candidate = new FontFamily(family))
                    {
                        // Headline and BodyBold ask for bold, so a family without a bold face is
                        // skipped. Constructing a FontFamily for a name that is not installed
                        // throws, and the catch turns that into a skip.
                        if (candidate.IsStyleAvailable(FontStyle.Bold))
                        {
                            return family;
                        }
                    }
                }
                catch (Exception)
                {
                    // Not installed; try the next one.
                }
            }
            // Reached when no candidate passes; this is the same name as the last entry in both
            // candidate lists.
            return "Segoe UI";
        }

        // Headline functions take sizes at 96 DPI and return DPI-scaled fonts.
        public static Font Headline(float size)
        {
            // The size is in points, multiplied by FontScale; the family is whatever
            // HeadlineFamily resolved.
            return new Font(HeadlineFamily, size * FontScale, FontStyle.Bold, GraphicsUnit.Point);
        }

        public static Font Body(float size)
        {
            return new Font(BodyFamily, size * FontScale, FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Font BodyBold(float size)
        {
            return new Font(BodyFamily, size * FontScale, FontStyle.Bold, GraphicsUnit.Point);
        }

        public static Font Mono(float size)
        {
            // The monospaced family is fixed; it gets no installed-font check.
            return new Font("Consolas", size * FontScale, FontStyle.Regular, GraphicsUnit.Point);
        }

        // Small uppercase recessive label with wide tracking.
        public static TrackedLabel Eyebrow(string text)
        {
            // TrackedLabel uppercases by default, so callers need not pass capitals. The scaled
            // bottom margin separates the eyebrow from the control below it.
            return new TrackedLabel
            {
                Text = text,
                Font = Headline(9f),
                ForeColor = Muted,
                Tracking = Sf(2.2f),
                Margin = new Padding(0, 0, 0, S(4))
            };
        }

        public static TrackedLabel EyebrowAccent(string text)
        {
            TrackedLabel label = Eyebrow(text);
            // Only the color differs from Eyebrow; font, tracking and margin are reused.
            label.ForeColor = Accent;
            return label;
        }

        public static TrackedLabel Tracked(string text, float size, Color color)
        {
            return new TrackedLabel
            {
                Text = text,
                Font = BodyBold(size),
                ForeColor = color,
                Tracking = Sf(1.2f)
            };
        }

        public static Label Title(string text, float size)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Font = Headline(size),
                ForeColor = Text,
                AutoSize = true,
                Margin = new Padding(0)
            };
        }

        public static Label SmallLabel(string text)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Font = BodyBold(8f),
                ForeColor = Muted,
                AutoSize = true,
                Margin = new Padding(0)
            };
        }

        public static Label BodyText(string text, float size, Color color)
        {
            return new Label
            {
                Text = text,
                Font = Body(size),
                ForeColor = color,
                AutoSize = true,
                Margin = new Padding(0)
            };
        }

        public static Label Value(string text, float size)
        {
            return new Label
            {
                Text = text,
                Font = BodyBold(size),
                ForeColor = Text,
                AutoSize = true,
                Margin = new Padding(0)
            };
        }

        // Amber fill "stamp" button - the design's primary action.
        public static Button AccentButton(string text)
        {
            // UseVisualStyleBackColor is off so that BackColor is painted instead of the system
            // button look. Text is uppercased and the padding is DPI-scaled.
            Button button = new Button
            {
                Text = text.ToUpperInvariant(),
                Font = Headline(9.5f),
                ForeColor = AccentText,
                BackColor = Accent,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(S(14), S(7), S(14), S(7)),
                Margin = new Padding(0),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = AccentHover;
            // The pressed state shows the base accent instead of a system default shade.
            button.FlatAppearance.MouseDownBackColor = Accent;
            return button;
        }

        // Transparent amber "stamp" button: amber border, fills solid amber on hover.
        public static Button OutlineAccentButton(string text)
        {
            Button button = AccentButton(text);
            button.BackColor = SurfaceRaised;
            // Starts from the accent button, keeping its font, padding, cursor and pressed color,
            // then switches to an outline look.
            button.ForeColor = Accent;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Accent;
            button.FlatAppearance.MouseOverBackColor = Accent;
            // The hover fill turns amber, so the text switches to AccentText while the pointer is
            // over the button and back to Accent when it leaves.
            button.MouseEnter += delegate { button.ForeColor = AccentText; };
            button.MouseLeave += delegate { button.ForeColor = Accent; };
            return button;
        }

        // Hairline "stamp" button: 1px divider-colored border; on hover the border and text turn amber.
        public static Button OutlineButton(string text)
        {
            Button button = new Button
            {
                Text = text.ToUpperInvariant(),
                Font = BodyBold(8f),
                ForeColor = Text,
                BackColor = Background,
                FlatStyle = FlatStyle.Flat,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(S(10), S(5), S(10), S(5)),
                Margin = new Padding(0),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Line;
            button.FlatAppearance.MouseOverBackColor = SurfaceRaised;
            button.FlatAppearance.MouseDownBackColor = Surface;
            // Border and text color change in the mouse handlers because FlatAppearance has no
            // hover border color; the background shift comes from MouseOverBackColor.
            button.MouseEnter += delegate { button.FlatAppearance.BorderColor = Accent; button.ForeColor = Accent; };
            button.MouseLeave += delegate { button.FlatAppearance.BorderColor = Line; button.ForeColor = Text; };
            return button;
        }

        public static Button SupportButton(string text)
        {
            // Built from AccentButton, so font, padding and cursor match; both hover and pressed
            // use the darker support color.
            Button button = AccentButton(text);
            button.BackColor = Support;
            button.ForeColor = Color.White;
            button.FlatAppearance.MouseOverBackColor = SupportDark;
            button.FlatAppearance.MouseDownBackColor = SupportDark;
            return button;
        }

        // 1px divider line docked to the top.
        public static Panel Hairline()
        {
            // Math.Max keeps the line at least one pixel: at any scale up to 0.5, S(1) would be 0,
            // since 0.5 also rounds to 0.
            return new Panel
            {
                BackColor = Line,
                Height = Math.Max(1, S(1)),
                Dock = DockStyle.Top,
                Margin = new Padding(0)
            };
        }

        // Sized colored square - solid color, no animation.
        public static Panel Dot(Color color, int size)
        {
            // Width and height use the same scaled size; the right margin spaces the square from
            // the control that follows.
            return new Panel
            {
                BackColor = color,
                Width = S(size),
                Height = S(size),
                Margin = new Padding(0, 0, S(8), 0)
            };
        }

        // Uppercases the text and puts a HAIR SPACE (U+200A) after every character except
        // spaces and the last one, as a simple letter-spacing effect.
        public static string Spaced(string text)
        {
            string upper = text.ToUpperInvariant();
            char[] chars = upper.ToCharArray();
            StringBuilder builder = new StringBuilder(chars.Length * 2);
            // A hair space follows each character except spaces and the last one, so "ab c"
            // becomes A, hair, B, hair, space, C. A capacity of twice the length covers the
            // longest result, 2n - 1 characters.
            for (int i = 0; i < chars.Length; i++)
            {
                builder.Append(chars[i]);
                if (i < chars.Length - 1 && chars[i] != ' ')
                {
                    builder.Append('\u200A');
                }
            }
            return builder.ToString();
        }
    }
}
