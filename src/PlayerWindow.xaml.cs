/*
 * Plays a list of live channels or on-demand videos through LibVLCSharp, configured by a JSON
 * payload passed to the constructor, and fills Result with position, duration, index and
 * completion when the window closes. The constructor parses the payload, builds the buttons, and
 * forwards MediaPlayer events, which arrive on background threads, to the dispatcher through Ui.
 * Playback starts on Loaded. Starting, stopping, pausing and disposing the player are queued with
 * Enqueue, which runs them one after another on the thread pool. Shutdown records Result first and
 * then sets closing, after which Ui dispatches nothing and queued plays do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace PlayerIV;

public partial class PlayerWindow : Window
{
    // O app principal embute o idioma da interface: 0 pt, 1 es, 2 en.
    int langIx;
    /// <summary>
    /// Each array is indexed by langIx in the order pt, es, en, so every entry needs all three
    /// translations in that order.
    /// </summary>
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["loading_pct"] = new[] { "Carregando {0}%", "Cargando {0}%" , "Loading {0}%"},
        ["loading"] = new[] { "Carregando…", "Cargando…" , "Loading…"},
        ["reconnecting"] = new[] { "Reconectando…", "Reconectando…" , "Reconnecting…"},
        ["cant_play"] = new[] { "Não foi possível reproduzir este conteúdo.\nVerifique sua conexão ou tente outro canal.", "No se pudo reproducir este contenido.\nRevisa tu conexión o prueba otro canal." , "This content couldn't be played.\nCheck your connection or try another channel."},
        ["prev_ch"] = new[] { "▲ Canal anterior", "▲ Canal anterior" , "▲ Previous channel"},
        ["next_ch"] = new[] { "▼ Próximo canal", "▼ Canal siguiente" , "▼ Next channel"},
        ["prev"] = new[] { "▲ Anterior", "▲ Anterior" , "▲ Previous"},
        ["next"] = new[] { "▼ Próximo", "▼ Siguiente" , "▼ Next"},
        ["hint_live"] = new[] { "▲▼ trocar canal · números: ir ao canal · Esc sair", "▲▼ cambiar canal · números: ir al canal · Esc salir" , "▲▼ change channel · numbers: go to channel · Esc exit"},
        ["hint_vod"] = new[] { "◀▶ 10s · Espaço pausa · ▲▼ volume · A áudio · S legenda · Esc sair", "◀▶ 10s · Espacio pausa · ▲▼ volumen · A audio · S subtítulos · Esc salir" , "◀▶ 10s · Space pause · ▲▼ volume · A audio · S subtitles · Esc exit"},
        ["pause"] = new[] { "⏸  Pausar", "⏸  Pausar" , "⏸  Pause"},
        ["resume"] = new[] { "▶  Continuar", "▶  Continuar" , "▶  Play"},
        ["volume"] = new[] { "Volume {0}%", "Volumen {0}%" , "Volume {0}%"},
        ["mute"] = new[] { "Mudo", "Silencio" , "Muted"},
        ["audio"] = new[] { "Áudio", "Audio" , "Audio"},
        ["default"] = new[] { "padrão", "predeterminado" , "default"},
        ["subs"] = new[] { "Legenda", "Subtítulos" , "Subtitles"},
        ["off"] = new[] { "desligada", "desactivados" , "off"},
        ["window"] = new[] { "⛶ Janela", "⛶ Ventana" , "⛶ Window"},
        ["close"] = new[] { "✕ Fechar", "✕ Cerrar" , "✕ Close"},
    };
    string Tr(string key, params object[] args)
    {
        // An unknown key falls back to the key text itself. Formatting only happens when arguments
        // are given, so Tr("volume", 80) in English gives "Volume 80%".
        var s = Texts.TryGetValue(key, out var v) ? v[langIx] : key;
        return args.Length > 0 ? string.Format(s, args) : s;
    }

    /// <summary>
    /// Num is the channel number shown in live titles and matched against typed digits.
    /// </summary>
    class Item
    {
        public int Num;
        public string Title = "";
        public string Sub = "";
        public string Url = "";
    }

    /// <summary>
    /// Static, so every PlayerWindow in the process shares one LibVLC, created lazily by the
    /// constructor's ??= assignment.
    /// </summary>
    static LibVLC? vlc;          // uma instância para o processo, reutilizada entre playbacks
    readonly MediaPlayer mp;
    readonly List<Item> items = new();
    readonly bool live;
    readonly long startMs;
    /// <summary>
    /// index points into items. retries counts consecutive reconnect attempts and is reset by
    /// Playing and by Zap.
    /// </summary>
    int index, retries;
    /// <summary>
    /// completed is set only when the last on-demand item ends. dragging stops OnTick from
    /// overwriting the slider. closing blocks UI dispatch and pending plays.
    /// </summary>
    bool completed, dragging, closing;
    /// <summary>
    /// Typed channel digits, collected until digitTimer commits them.
    /// </summary>
    string digits = "";
    DateTime lastActivity = DateTime.Now;

    // Toda mexida em mp.Media acontece num chamado de cada vez: trocar de URL (zap),
    // reconectar e o "stop" de fechar, tudo na mão de uma thread só. Sem isso dois zaps
    // rápidos (ou fechar logo depois) derrubavam a libvlc.
    Task chain = Task.CompletedTask;
    /// <summary>
    /// Guards the read-and-replace of chain so two concurrent Enqueue calls cannot both continue
    /// from the same task and run in parallel.
    /// </summary>
    readonly object chainLock = new();

    /// <summary>
    /// Refreshes the seek bar and hides the idle overlay four times a second.
    /// </summary>
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Debounce for zapping: only the channel chosen 450 ms after the last step is played.
    /// </summary>
    readonly DispatcherTimer zapTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Gives the viewer 1.5 s after each digit to type the next one.
    /// </summary>
    readonly DispatcherTimer digitTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Filled in by Shutdown so the caller can read it after the window closes.
    /// </summary>
    public PlayerResult Result { get; } = new();

    public PlayerWindow(string payload)
    {
        InitializeComponent();

        // "type" and "items" (each with "title" and "url") are read with GetProperty and must be
        // present. "lang", "index", "startMs", "sub" and "num" are optional.
        using (var doc = JsonDocument.Parse(payload))
        {
            var r = doc.RootElement;
            live = r.GetProperty("type").GetString() == "live";
            var lang = r.TryGetProperty("lang", out var lg) ? lg.GetString() : "pt";
            langIx = lang == "es" ? 1 : lang == "en" ? 2 : 0;
            // A negative index becomes 0. An index past the end is reset at the check after the
            // loop.
            index = r.TryGetProperty("index", out var ix) ? Math.Max(0, ix.GetInt32()) : 0;
            startMs = r.TryGetProperty("startMs", out var sm) ? sm.GetInt64() : 0;
            var n = 0;
            foreach (var it in r.GetProperty("items").EnumerateArray())
            {
                // n is the 1-based position, used as Num when an item has no numeric "num": the
                // third item becomes channel 3.
                n++;
                items.Add(new Item
                {
                    Title = it.GetProperty("title").GetString() ?? "",
                    Sub = it.TryGetProperty("sub", out var sb) ? sb.GetString() ?? "" : "",
                    Url = it.GetProperty("url").GetString() ?? "",
                    Num = it.TryGetProperty("num", out var nu) && nu.ValueKind == JsonValueKind.Number
                        ? nu.GetInt32() : n,
                });
            }
        }
        // An index past the end of the list falls back to the first item.
        if (index >= items.Count) index = 0;

        // --no-video-title-show evita que o título seja escrito por cima do vídeo.
        vlc ??= new LibVLC("--no-video-title-show", "--quiet");
        mp = new MediaPlayer(vlc) { EnableHardwareDecoding = true };

        // Todos os sinais do mp nascem de threads de fundo, então vão sempre para o dispatcher.
        mp.Buffering += (s, e) => Ui(() =>
        {
            // Cache is a percentage, so 42 shows "Loading 42%" and reaching 100 clears the status.
            if (e.Cache < 100) StatusText.Text = Tr("loading_pct", e.Cache.ToString("0"));
            else StatusText.Text = "";
        });
        // Resetting retries here makes the backoff start again from 1200 ms after a successful
        // reconnect.
        mp.Playing += (s, e) => Ui(() => { retries = 0; StatusText.Text = ""; ErrorBox.Visibility = Visibility.Collapsed; UpdatePlayButton(); });
        mp.Paused += (s, e) => Ui(UpdatePlayButton);
        mp.ESAdded += (s, e) => Ui(UpdateTrackButtons);
        mp.EndReached += (s, e) => Ui(OnEnded);
        mp.EncounteredError += (s, e) => Ui(OnError);

        // VOD ganha barra de progresso e play/pause; livre não.
        SeekRow.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        BtnPlay.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        // Previous and next buttons are shown only when there is more than one item to move
        // between.
        var seriesLike = items.Count > 1;
        BtnPrev.Visibility = BtnNext.Visibility = seriesLike ? Visibility.Visible : Visibility.Collapsed;
        BtnPrev.Content = Tr(live ? "prev_ch" : "prev");
        BtnNext.Content = Tr(live ? "next_ch" : "next");
        BtnAudio.Content = Tr("audio");
        BtnSubs.Content = Tr("subs");
        BtnWindow.Content = Tr("window");
        BtnClose.Content = Tr("close");
        HintText.Text = Tr(live ? "hint_live" : "hint_vod");

        BtnPlay.Click += (s, e) => TogglePause();
        BtnPrev.Click += (s, e) => Step(-1);
        BtnNext.Click += (s, e) => Step(1);
        BtnAudio.Click += (s, e) => CycleAudio();
        BtnSubs.Click += (s, e) => CycleSubs();
        BtnClose.Click += (s, e) => Close();
        BtnWindow.Click += (s, e) => ToggleWindowMode();
        Seek.PreviewMouseLeftButtonDown += (s, e) => dragging = true;
        // OnTick writes the slider as position × 1000, so dividing by 1000 turns a value of 250
        // into position 0.25. The seek happens on release, not during the drag.
        Seek.PreviewMouseLeftButtonUp += (s, e) => { mp.Position = (float)(Seek.Value / 1000); dragging = false; Activity(); };

        // Both the window and Overlay call OnKey. Its early return on e.Handled keeps one key
        // press from acting twice once the first call has handled it.
        PreviewKeyDown += OnKey;                 // captura antes dos botões/slider engolirem as setas
        Overlay.PreviewKeyDown += OnKey;
        Overlay.MouseMove += (s, e) => Activity();
        Overlay.MouseWheel += (s, e) => Volume(e.Delta > 0 ? 5 : -5);
        Overlay.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) ToggleWindowMode(); };

        tick.Tick += (s, e) => OnTick();
        // Plays whatever index Zap left behind when the debounce ran out.
        zapTimer.Tick += (s, e) => { zapTimer.Stop(); PlayCurrent(0); };
        digitTimer.Tick += (s, e) => { digitTimer.Stop(); CommitDigits(); };
        // Clears only if the status still shows the flashed text, so a loading or reconnecting
        // message written since then stays.
        statusTimer.Tick += (s, e) => { statusTimer.Stop(); if (StatusText.Text == lastFlash) StatusText.Text = ""; };

        Loaded += (s, e) =>
        {
            // The player is attached to the view, and startMs is applied only to this first play.
            // Later plays start from 0.
            Video.MediaPlayer = mp;
            PlayCurrent(startMs);
            tick.Start();
            Overlay.Focus();
        };
        Closing += (s, e) => Shutdown();
    }

    // ----- reprodução -----

    // Depois de fechar, nada mais é despachado para a interface.
    void Ui(Action a) { if (!closing) Dispatcher.BeginInvoke(a); }

    /// <summary>
    /// ContinueWith on TaskScheduler.Default runs each action on the thread pool after the previous
    /// one finishes. Exceptions are swallowed inside the action, so one failure does not affect the
    /// later entries.
    /// </summary>
    void Enqueue(Action a)
    {
        lock (chainLock)
            chain = chain.ContinueWith(_ => { try { a(); } catch { /* estado já saiu, nada a fazer */ } },
                                       TaskScheduler.Default);
    }

    void PlayCurrent(long fromMs)
    {
        // The overlay updates immediately on the UI thread. The player work below is deferred to
        // the chain.
        var it = items[index];
        ShowInfo();
        StatusText.Text = Tr("loading");
        ErrorBox.Visibility = Visibility.Collapsed;
        // The URL is captured now, so later changes to index do not alter which stream this queued
        // play opens.
        var url = it.Url;
        Enqueue(() =>
        {
            // Checked when the action runs, not when it is queued, so plays still waiting when the
            // window closes do nothing.
            if (closing) return;   // a janela já foi fechada
            mp.Stop();
            // A malformed URL is reported through OnError on the UI thread, which for live may
            // lead to a retry.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) { Ui(OnError); return; }
            using var media = new Media(vlc!, uri);
            // The cache is in milliseconds: live streams use 1500, on-demand videos 3000.
            media.AddOption(":network-caching=" + (live ? 1500 : 3000));
            media.AddOption(":http-user-agent=" + MainWindow.UserAgent);
            media.AddOption(":http-reconnect");
            if (fromMs > 0)
                media.AddOption(":start-time=" + (fromMs / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
            mp.Play(media);
        });
    }

    void OnEnded()
    {
        // A live stream never ends on its own, so an end is treated as a dropped connection and
        // retried without limit.
        if (live) { Retry(); return; }              // stream caiu: tenta de novo sozinho
        // On-demand items advance in order. After the last item the run counts as completed and
        // the window closes.
        if (index < items.Count - 1) { index++; PlayCurrent(0); return; }
        completed = true;
        Close();
    }

    void OnError()
    {
        // Live errors are retried while retries is below 4, after 1.2, 2.4, 3.6 and 4.8 s. The
        // next error shows the error box unless Playing reset the count first.
        if (live && retries < 4) { Retry(); return; }
        StatusText.Text = "";
        ErrorText.Text = Tr("cant_play");
        ErrorBox.Visibility = Visibility.Visible;
        Activity();
    }

    void Retry()
    {
        retries++;
        StatusText.Text = Tr("reconnecting");
        // The delay grows linearly with the attempt number: 1200 ms × retries.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200 * retries) };
        t.Tick += (s, e) => { t.Stop(); if (!closing) PlayCurrent(0); };
        t.Start();
    }

    /// <summary>
    /// In on-demand mode this stops at the first and last items. Live mode goes through Zap, which
    /// wraps around.
    /// </summary>
    void Step(int delta)
    {
        if (items.Count < 2) return;
        if (live) Zap(delta);
        else
        {
            var n = index + delta;
            if (n < 0 || n >= items.Count) return;
            index = n;
            PlayCurrent(0);
        }
    }

    // Trocar de canal: mostra o nome na hora e só toca depois de um respiro,
    // para rajadas de clique não montarem uma fila de tentativas.
    void Zap(int delta)
    {
        if (items.Count < 2) return;
        // Wraps at both ends: with 5 channels at index 0, a step of -1 gives (0 - 1 + 5) % 5 = 4.
        index = (index + delta + items.Count) % items.Count;
        retries = 0;
        // The stop is queued at once, while the next play waits for zapTimer.
        Enqueue(() => mp.Stop());   // corta o canal antigo já, não só 450ms depois
        ShowInfo();
        StatusText.Text = "";
        // Restarting the timer on every step means a burst of presses plays only the last channel.
        zapTimer.Stop();
        zapTimer.Start();
    }

    void CommitDigits()
    {
        var target = digits;
        digits = "";
        // Matches by text, so typing "1" then "2" finds Num 12, while "07" matches no Num because
        // 7 prints as "7".
        var i = items.FindIndex(x => x.Num.ToString() == target);
        // Typing the current channel or an unknown number only puts the current title back on
        // screen.
        if (i >= 0 && i != index) { index = i; PlayCurrent(0); }
        else ShowInfo();
    }

    void ShowInfo()
    {
        var it = items[index];
        TitleText.Text = live ? $"{it.Num}   {it.Title}" : it.Title;
        SubText.Text = it.Sub;
        Activity();
    }

    // ----- overlay -----

    void Activity()
    {
        // Shows both bars and the cursor. OnTick hides them again after 4 s without activity.
        lastActivity = DateTime.Now;
        TopBar.Visibility = BottomBar.Visibility = Visibility.Visible;
        Mouse.OverrideCursor = null;
    }

    void OnTick()
    {
        // The seek bar and times update only for on-demand media whose length is known, and not
        // while the slider is being dragged.
        if (!live && !dragging && mp.Length > 0)
        {
            Seek.Value = mp.Position * 1000;
            CurText.Text = Fmt(mp.Time);
            DurText.Text = Fmt(mp.Length);
        }
        // Pausado não some: ali é onde se lê o título e mexe nos controles.
        if ((DateTime.Now - lastActivity).TotalSeconds > 4 && mp.IsPlaying && !dragging && ErrorBox.Visibility != Visibility.Visible
            && TopBar.Visibility == Visibility.Visible)
        {
            // Bars and cursor hide after 4 s of no activity, only while playing, not dragging,
            // with no error shown and the bars still visible.
            TopBar.Visibility = BottomBar.Visibility = Visibility.Hidden;
            Mouse.OverrideCursor = Cursors.None;
        }
    }

    static string Fmt(long ms)
    {
        // Negative times show as 0. 65000 ms gives "1:05", and 3723000 ms gives "1:02:03".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    // ----- ações -----

    void TogglePause()
    {
        // Live channels cannot pause, so the key only shows the channel info.
        if (live) { ShowInfo(); return; }              // sem pausa no canal livre
        // Pause toggles. The Playing and Paused events relabel the button afterwards.
        Enqueue(() => mp.Pause());
        Activity();
    }

    void UpdatePlayButton() => BtnPlay.Content = Tr(mp.IsPlaying ? "pause" : "resume");

    void SeekBy(long ms)
    {
        if (live || mp.Length <= 0) return;
        // Jumps stop 2 s before the end: with length 600000 and time 595000, +10000 gives 598000.
        mp.Time = Math.Clamp(mp.Time + ms, 0, Math.Max(0, mp.Length - 2000));
        Activity();
    }

    void Volume(int delta)
    {
        // Volume runs from 0 to 150, in steps of 5 from keys and the wheel.
        mp.Volume = Math.Clamp(mp.Volume + delta, 0, 150);
        Flash(Tr("volume", mp.Volume));
    }

    /// <summary>
    /// Remembered so statusTimer clears only this message and not a newer one.
    /// </summary>
    string lastFlash = "";
    void Flash(string text)
    {
        // Some sozinho do overlay depois de um instante.
        StatusText.Text = lastFlash = text;
        statusTimer.Stop(); statusTimer.Start();
        Activity();
    }

    void UpdateTrackButtons()
    {
        // Entries with Id -1 are left out, so only real audio tracks are counted and cycled.
        var audio = mp.AudioTrackDescription.Where(t => t.Id != -1).ToArray();
        var cur = audio.FirstOrDefault(t => t.Id == mp.AudioTrack);
        BtnAudio.Content = $"{Tr("audio")}: {(audio.Length == 0 ? "—" : cur.Name ?? Tr("default"))}";
        // Audio switching is offered only when there are at least two tracks to choose from.
        BtnAudio.Visibility = audio.Length > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Subtitle descriptions keep the -1 entry, so more than one entry means at least one real
        // subtitle plus off.
        var subs = mp.SpuDescription;
        var csub = subs.FirstOrDefault(t => t.Id == mp.Spu);
        BtnSubs.Content = $"{Tr("subs")}: {(mp.Spu == -1 || csub.Name == null ? Tr("off") : csub.Name)}";
        BtnSubs.Visibility = subs.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    void CycleAudio()
    {
        var tracks = mp.AudioTrackDescription.Where(t => t.Id != -1).ToArray();
        if (tracks.Length < 2) return;
        // If the current track is not found, i is -1 and the cycle starts from the first track.
        var i = Array.FindIndex(tracks, t => t.Id == mp.AudioTrack);
        var next = tracks[(i + 1) % tracks.Length];
        mp.SetAudioTrack(next.Id);
        UpdateTrackButtons();
        Flash(Tr("audio") + ": " + next.Name);
    }

    void CycleSubs()
    {
        var tracks = mp.SpuDescription;          // inclui "Disable"
        if (tracks.Length < 2) return;
        var i = Array.FindIndex(tracks, t => t.Id == mp.Spu);
        var next = tracks[(i + 1) % tracks.Length];
        mp.SetSpu(next.Id);
        UpdateTrackButtons();
        Flash(Tr("subs") + ": " + (next.Id == -1 ? Tr("off") : next.Name));
    }

    // ----- janela -----

    void ToggleWindowMode()
    {
        // Borderless means maximized without a frame. Leaving it gives a resizable 1280×720
        // window.
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
            Width = 1280; Height = 720;
            ShowInTaskbar = true;
        }
        else
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;   // volta ao normal antes de maximizar de novo
            WindowState = WindowState.Maximized;
        }
        Activity();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        // Qualquer tecla com Alt dispara o menu de sistema do WPF, que rouba o foco e
        // mata os atalhos. A real chega como SystemKey, então a gente desfaz isso aqui.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Marked handled up front. Only the on-demand default branch passes the key on.
        e.Handled = true;
        switch (key)
        {
            // These keys act the same in live and on-demand mode.
            case Key.Escape or Key.Back or Key.BrowserBack or Key.MediaStop: Close(); break;
            case Key.F or Key.F11: ToggleWindowMode(); break;
            case Key.A: CycleAudio(); break;
            case Key.S: CycleSubs(); break;
            // Mute is toggled and the flash shows either the mute label or the volume kept
            // underneath.
            case Key.M: mp.Mute = !mp.Mute; Flash(mp.Mute ? Tr("mute") : Tr("volume", mp.Volume)); break;
            default:
                if (live)
                {
                    switch (key)
                    {
                        case Key.Up: case Key.PageUp: case Key.MediaPreviousTrack: Zap(-1); break;
                        case Key.Down: case Key.PageDown: case Key.MediaNextTrack: Zap(1); break;
                        case Key.Left: Volume(-5); break;
                        case Key.Right: Volume(5); break;
                        default:
                            // The top-row and numpad digits each map to 0–9 by offset from D0 or
                            // NumPad0. Any other key gives -1.
                            int d = key is >= Key.D0 and <= Key.D9 ? key - Key.D0
                                  : key is >= Key.NumPad0 and <= Key.NumPad9 ? key - Key.NumPad0 : -1;
                            // The title shows "12_" while typing, and each digit restarts the 1.5
                            // s commit timer.
                            if (d >= 0) { digits += d; TitleText.Text = digits + "_"; SubText.Text = ""; Activity(); digitTimer.Stop(); digitTimer.Start(); }
                            else ShowInfo();   // qualquer outra tecla só mostra o canal atual
                            break;
                    }
                    // Live keys never reach the on-demand switch below.
                    return;
                }
                switch (key)
                {
                    // A held key makes repeated 30 s jumps instead of 10 s ones.
                    case Key.Left: SeekBy(e.IsRepeat ? -30_000 : -10_000); break;
                    case Key.Right: SeekBy(e.IsRepeat ? 30_000 : 10_000); break;
                    case Key.Space or Key.Enter or Key.MediaPlayPause or Key.Play or Key.Pause: TogglePause(); break;
                    case Key.Up: Volume(5); break;
                    case Key.Down: Volume(-5); break;
                    // Página anterior/próxima navega entre os episódios, igual a ▲▼ em canal livre.
                    case Key.MediaPreviousTrack or Key.PageUp: Step(-1); break;
                    case Key.MediaNextTrack or Key.PageDown: Step(1); break;
                    // Unused keys are left unhandled for other controls and only wake the overlay.
                    default: e.Handled = false; Activity(); break;
                }
                break;
        }
    }

    // ----- encerramento -----

    void Shutdown()
    {
        // Makes Shutdown run once even if Closing fires again.
        if (closing) return;
        // Result is read from the player before closing is set. Live content stores no resume
        // position.
        Result.PositionMs = live ? 0 : Math.Max(0, mp.Time);
        Result.DurationMs = Math.Max(0, mp.Length);
        Result.Index = index;
        Result.Completed = completed;

        closing = true;   // daqui em diante nada mais chama o mp
        tick.Stop(); zapTimer.Stop(); digitTimer.Stop(); statusTimer.Stop();
        Mouse.OverrideCursor = null;
        // The view is detached on the UI thread before the player is stopped and disposed on the
        // chain.
        Video.MediaPlayer = null;
        // Solta primeiro na thread do mp (depois de qualquer URL que ainda esteja na fila),
        // e só então dispõe o objeto em si.
        // The stop and dispose are queued after any play still pending. A play that is still
        // waiting skips its work because closing is already set.
        Enqueue(() => { mp.Stop(); mp.Dispose(); });
    }
}
