namespace IxteVia;

/// <summary>
/// WinForms members of .NET that Mono's WinForms lacks, for the lines written against them.
/// </summary>
static class MonoWinForms
{
    extension(TextBox box)
    {
        /// <summary>The grey hint shown while the box is empty and not focused.</summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault(l => l.Name == "placeholder")?.Text ?? "";
            set
            {
                var hint = new Label
                {
                    Name = "placeholder", Text = value, AutoSize = true, Location = new Point(1, 1),
                    ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Cursor = Cursors.IBeam,
                };
                void Show() => hint.Visible = box.TextLength == 0 && !box.Focused;
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => Show();
                box.GotFocus += (_, _) => Show();
                box.LostFocus += (_, _) => Show();
                box.Controls.Add(hint);
                Show();
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's folder dialog has no title of its own to set: it always shows the description above the folders.</summary>
        public bool UseDescriptionForTitle { get => true; set { } }
    }
}
