using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Update;

namespace ReadCI.Gui.Views
{
    /// <summary>
    /// Toast do aviso de nova versão no canto inferior direito — estilo do
    /// Toast de erros, mas com ação. Desaparece sozinho ao fim de
    /// 15 segundos.
    /// </summary>
    public partial class UpdateToast : UserControl
    {
        public event EventHandler ViewNotesRequested;
        public event EventHandler InstallRequested;

        private UpdateInfo _info;
        private List<ChangelogEntry> _notes = new List<ChangelogEntry>();

        // A contagem só decorre com o pointer FORA do toast — enquanto a
        // mão/o rato está em cima, o temporizador pausa e reinicia ao sair.
        private readonly DispatcherTimer _timer = new DispatcherTimer
            { Interval = TimeSpan.FromSeconds(15) };

        public UpdateToast()
        {
            InitializeComponent();

            BtnClose.Click += (_, _) => Hide();

            BtnNotes.Click += (_, _) =>
            {
                // Hiding before raising the event stops the timer, so the toast cannot tick closed
                // while the handler runs.
                Hide();
                ViewNotesRequested?.Invoke(this, EventArgs.Empty);
            };

            BtnInstall.Click += (_, _) =>
            {
                Hide();
                InstallRequested?.Invoke(this, EventArgs.Empty);
            };

            _timer.Tick += (_, _) => Hide();

            PointerEntered += (_, _) => _timer.Stop();
            // Leaving the pointer restarts the full 15 seconds rather than resuming, and only
            // while shown, so a hidden toast is never revived by the timer.
            PointerExited += (_, _) => { if (IsVisible) _timer.Start(); };

            // Any language change redraws the version line and the notes; before the first Show
            // there is nothing to redraw.
            Loc.Instance.PropertyChanged += (_, _) => Render();
        }

        /// <summary>Mostra o toast com as info da versão e as notas a destacar.</summary>
        public void Show(UpdateInfo info, List<ChangelogEntry> notes)
        {
            // Notes must not be null, since Render enumerates them.
            _info = info;
            _notes = notes;

            Render();

            IsVisible = true;
            _timer.Start();
        }

        /// <summary>Esconde o toast e cancela a contagem.</summary>
        public void Hide()
        {
            _timer.Stop();
            IsVisible = false;
        }

        private void Render()
        {
            if (_info == null)
                return;

            FromTo.Text = Loc.T("Update_FromTo", VersionInfo.Build, _info.Build);

            // Release-note lines come from all entries in order, each in the current UI language,
            // and only the first three are shown across entries, so one long entry can fill all
            // three slots.
            var lines = _notes
                .SelectMany(n => n.For(Loc.Instance.Language))
                .Take(3)
                .ToList();

            // With no notes, or none in this language, one placeholder line keeps the list from
            // being empty.
            if (lines.Count == 0)
                lines.Add(Loc.T("Update_NoNotes"));

            Highlights.ItemsSource = lines.Select(l => new TextBlock
            {
                Text = "•  " + l,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Avalonia.Thickness(4, 1),
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#333333")),
            }).ToList();
        }
    }
}
