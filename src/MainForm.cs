using System.Reflection;

namespace TaldaRa.Launcher;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Design size of the layout; Px/Py scale each coordinate against it.
    /// </summary>
    private const float W = 640f, H = 480f;
    /// <summary>
    /// Where the panel's fade begins and where the solid panel starts, both in 640x480 units.
    /// </summary>
    private const int PanelFadeTop = 296;
    private const int PanelTop = 352;

    private readonly string _baseDir;
    private readonly Image? _background;
    private readonly ThemedButton _play;
    private readonly ThemedButton _register;
    private readonly ThemedButton _site;
    private readonly ThemedButton _settings;
    private readonly ThemedButton _quit;
    private readonly Label _status;
    private readonly ProgressBar _progresso;
    private readonly Label _detalhe;
    private readonly ProgressBar _progressoArquivo;

    private LocalConfig? _local;
    private RemoteConfig? _remote;
    private string? _resolvedIp;

    // true quando uma tentativa anterior falhou: o botao volta a servir so para
    // tentar atualizar de novo, sem ter que reabrir o launcher.
    private bool _atualizacaoPendente;

    /// <summary>
    /// Preview mode draws a fixed state and never contacts the server.
    /// </summary>
    private readonly bool _preview;

    /// <summary>
    /// Drawn in OnPaint; SetStatus keeps it in step with the status text color.
    /// </summary>
    private Color _statusDot = Theme.TextDim;

    public MainForm(bool preview = false, bool previewAtualizando = false)
    {
        _preview = preview;
        _baseDir = AppContext.BaseDirectory;
        _background = LoadBackground(_baseDir);

        Text = "TaldaRa";
        ClientSize = new Size((int)W, (int)H);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Panel;
        DoubleBuffered = true;
        ResizeRedraw = true;

        try
        {
            using Stream? ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaldaRa.Launcher.icone.ico");
            if (ico != null) Icon = new Icon(ico);
        }
        catch
        {
            // Icone e detalhe, nunca motivo para travar a abertura do launcher.
        }

        _play = new ThemedButton
        {
            Text = "COMEÇAR O JOGO",
            Kind = ButtonKind.Primary,
            Font = Theme.Title(12.5f, FontStyle.Bold),
            Bounds = new Rectangle(372, 362, 240, 48),
            Enabled = false
        };
        _play.Click += OnPlayClicked;

        _register = new ThemedButton
        {
            Text = "Criar conta",
            Kind = ButtonKind.Secondary,
            Font = Theme.Ui(9f),
            Bounds = new Rectangle(28, 420, 92, 28)
        };
        _register.Click += OnRegisterClicked;

        _site = new ThemedButton
        {
            Text = "Site",
            Kind = ButtonKind.Secondary,
            Font = Theme.Ui(9f),
            Bounds = new Rectangle(126, 420, 56, 28)
        };
        _site.Click += OnSiteClicked;

        _settings = new ThemedButton
        {
            Text = "Configurações",
            Kind = ButtonKind.Secondary,
            Font = Theme.Ui(9f),
            Bounds = new Rectangle(458, 420, 104, 28)
        };
        _settings.Click += OnSettingsClicked;

        _quit = new ThemedButton
        {
            Text = "Sair",
            Kind = ButtonKind.Secondary,
            Font = Theme.Ui(9f),
            Bounds = new Rectangle(568, 420, 44, 28)
        };
        _quit.Click += (_, _) => Close();

        _status = new Label
        {
            Text = "Verificando servidor...",
            Font = Theme.Ui(10.5f),
            ForeColor = Theme.TextDim,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(46, 366, 310, 22)
        };

        _detalhe = new Label
        {
            Text = "",
            Font = Theme.Mono(8f),
            ForeColor = Color.FromArgb(150, 143, 133),
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(46, 404, 310, 16),
            Visible = false
        };

        // Total do que falta, do mapa inteiro: e por ele que o jogador estima quanto
        // ainda falta para a atualizacao terminar.
        _progresso = new ProgressBar
        {
            Bounds = new Rectangle(46, 392, 310, 8),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 1000,
            Visible = false
        };

        // Do arquivo atual: num mapa de varios MB o total avanca em saltos e parece
        // parado. Esta segunda barra e reiniciada a cada arquivo novo.
        _progressoArquivo = new ProgressBar
        {
            Bounds = new Rectangle(46, 424, 310, 6),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 1000,
            Visible = false
        };

        Controls.AddRange([_play, _register, _site, _settings, _quit, _status,
                           _progresso, _detalhe, _progressoArquivo]);

        // Preview returns before Shown is hooked, so InitializeAsync never runs and nothing is
        // read or written.
        if (_preview)
        {
            if (previewAtualizando)
            {
                MostrarProgresso(new ProgressoAtualizacao(
                    Texto: "Baixando Field/mar/sy_019.bmp",
                    Feito: 47_300_000L,
                    Total: 118_000_000L,
                    Detalhe: "arquivo 12 de 340  ·  45,1 MB de 112,5 MB",
                    ArquivoFeito: 620_000L,
                    ArquivoTotal: 980_000L));
            }
            else
            {
                _play.Enabled = true;
                SetStatus("Servidor online. Bom jogo!", Theme.Success);
            }
            return;
        }

        // Starting on Shown lets the window appear before the network calls begin.
        Shown += async (_, _) => await InitializeAsync();
    }

    // ------------------------------------------------------------------
    // Desenho
    //
    // O launcher desenha fundo, titulo e status no proprio formulario, para a janela
    // ter cara de launcher de MMORPG. O layout e escrito na escala da arte original,
    // 640x480, e reposicionado pelo fator Sx/Sy: assim o mesmo codigo vale para
    // qualquer tamanho de janela.
    // ------------------------------------------------------------------
    private float Sx => ClientSize.Width / W;
    private float Sy => ClientSize.Height / H;

    private int Px(float v) => (int)Math.Round(v * Sx);
    private int Py(float v) => (int)Math.Round(v * Sy);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        int w = ClientSize.Width;
        int h = ClientSize.Height;
        int topo = Py(PanelTop);
        int comeco = Py(PanelFadeTop);

        if (_background != null)
        {
            g.DrawImage(_background, new Rectangle(0, 0, w, h));
        }
        else
        {
            using var sem = new SolidBrush(Theme.Navy);
            g.FillRectangle(sem, 0, 0, w, h);
        }

        // Faixa escura onde os comandos ficam. Comeca meio transparente para o campo
        // de neblina da cena nao cortar reto, como se existisse uma janela ali.
        using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
                   new Rectangle(0, comeco, w, topo - comeco),
                   Color.FromArgb(0, Theme.Panel), Color.FromArgb(255, Theme.Panel), 90f))
            g.FillRectangle(fade, 0, comeco, w, topo - comeco);

        using var painel = new SolidBrush(Theme.Panel);
        g.FillRectangle(painel, 0, topo, w, h - topo);

        Theme.DrawGoldRule(g, 0, topo, w);

        // Escurece o topo da janela para o logo ler bem sobre o fundo
        int cabeca = Py(96f);
        using var topFade = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, w, cabeca),
            Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90f);
        g.FillRectangle(topFade, 0, 0, w, cabeca);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Runs first so the title and status dot are painted over the child controls.
        base.OnPaint(e); // filhos

        Graphics g = e.Graphics;

        using (var titleFont = Theme.Title(30f, FontStyle.Bold))
        using (var subFont = Theme.Ui(8.5f))
        {
            float top = Py(18f);
            string mark = "TALDARA";
            SizeF markSize = g.MeasureString(mark, titleFont);
            Theme.DrawTextWithShadow(g, mark, titleFont, Theme.GoldBright,
                new PointF((ClientSize.Width - markSize.Width) / 2f, top),
                shadowOffset: 2.5f, shadowAlpha: 190);

            string tag = "T H E   F U L L   3 D   O N L I N E   G A M E";
            SizeF tagSize = g.MeasureString(tag, subFont);
            Theme.DrawTextWithShadow(g, tag, subFont, Color.FromArgb(210, Theme.Cream),
                new PointF((ClientSize.Width - tagSize.Width) / 2f, top + markSize.Height - 2f),
                shadowOffset: 1.5f, shadowAlpha: 190);

            // Status do servidor (ponto colorido + texto)
            int dot = Py(11f);
            int dotX = Px(28f);
            int dotY = Py(384f);
            using (var halo = new SolidBrush(Color.FromArgb(55, _statusDot)))
                g.FillEllipse(halo, dotX - 3, dotY - 3, dot + 6, dot + 6);
            using (var brush = new SolidBrush(_statusDot))
                g.FillEllipse(brush, dotX, dotY, dot, dot);

            using (var small = Theme.Mono(7.5f))
            {
                // ToString(3) shows major.minor.build, for example "v1.2.3".
                string version = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
                using var dim = new SolidBrush(Color.FromArgb(90, 86, 80));
                g.DrawString(version, small, dim, Px(28f), ClientSize.Height - Py(24f));
            }
        }
    }

    private static Image? LoadBackground(string baseDir)
    {
        string[] candidates = ["launcher-bg.png", "launcher-bg.jpg"];
        foreach (string name in candidates)
        {
            string path = Path.Combine(baseDir, name);
            if (!File.Exists(path)) continue;
            try { return Image.FromFile(path); }
            catch { /* tenta o proximo; se todos falharem, cai no embutido */ }
        }

        // Nenhum arquivo ao lado do executavel: usa o fundo embutido no launcher.
        try
        {
            // Sem using: o Image le do stream enquanto existir, entao o stream fica aberto.
            Stream? res = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TaldaRa.Launcher.background.jpg");
            // Returns null when the resource is absent; OnPaintBackground then fills with a solid
            // color.
            return res == null ? null : Image.FromStream(res);
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Comportamento
    // ------------------------------------------------------------------
    private async Task InitializeAsync()
    {
        try
        {
            // Limpa o .old que ficou depois de um auto-update.
            AutoAtualizador.LimparAnterior(_baseDir);

            _local = LocalConfig.Load(Path.Combine(_baseDir, "launcher.json"));

            // One 30 s limit covers both the server lookup and the name resolution.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            (RemoteConfig remote, _) = await ServerLocator.ResolveAsync(_local, _baseDir, cts.Token);
            _remote = remote;

            // O IP volta resolvido para numero: o cliente do MU so aceita IP no
            // campo IP, e o hosts do jogador pode nao ter a entrada do site.
            _resolvedIp = await ServerLocator.ToNumericIpAsync(remote.Ip, cts.Token);

            // Junto ao IP vem o message que vira o texto de status. Manutencao trava
            // o botao de jogar.
            if (remote.IsMaintenance)
            {
                SetStatus(string.IsNullOrWhiteSpace(remote.Message)
                    ? "Servidor em manutenção. Tente novamente mais tarde."
                    : remote.Message, Theme.Warning);
                return;
            }

            // Um launcher novo pode chegar por aqui; nesse caso o launcher reinicia
            // com a versao nova e nao segue adiante.
            if (await TrocarLauncherAsync()) return;

            // On failure AtualizarAsync has already set the status and the button, so this just
            // stops.
            if (!await AtualizarAsync()) return;

            SetStatus(string.IsNullOrWhiteSpace(remote.Message) ? "Servidor online. Bom jogo!" : remote.Message,
                      Theme.Success);

            _play.Enabled = true;
            _play.Focus();
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível conectar.", Theme.Danger);
            ShowError("Erro ao iniciar o launcher", ex.Message);
        }
    }

    // Verifica e aplica a propria atualizacao. Um exe nao substitui a si mesmo, entao
    // a troca fica com o AutoAtualizador e o programa encerra.
    private async Task<bool> TrocarLauncherAsync()
    {
        // With no configuration loaded the self-update step is skipped.
        if (_local == null || _remote == null) return false;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            var progresso = new Progress<ProgressoAtualizacao>(MostrarProgresso);

            if (!await AutoAtualizador.TrocarSeHouverAsync(_baseDir, _remote, progresso, cts.Token))
                return false;

            AutoAtualizador.ReiniciarComNovo(_baseDir);
            // Closing here keeps the old process from holding the files the restart replaces.
            Close();
            return true;
        }
        catch (Exception)
        {
            EsconderProgresso();
            return false;
        }
    }

    /// <returns>true se o jogo pode ser aberto; false se a atualizacao falhou.</returns>
    private async Task<bool> AtualizarAsync()
    {
        // Missing configuration or manifest URL counts as up to date, so play is allowed.
        if (_local == null || _remote == null) return true;
        if (string.IsNullOrWhiteSpace(_remote.ManifestUrl)) return true;

        var progresso = new Progress<ProgressoAtualizacao>(MostrarProgresso);
        var atualizador = new Atualizador(_baseDir, progresso);
        EstadoLocal estado = EstadoLocal.Carregar(_baseDir);

        Manifesto? manifesto;
        try
        {
            SetStatus("Procurando atualizações...", Theme.TextDim);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            manifesto = await atualizador.BaixarManifestoAsync(_remote.ManifestUrl, _local.TimeoutSeconds, cts.Token);
        }
        catch (Exception)
        {
            EsconderProgresso();
            SetStatus("Não foi possível verificar atualizações. Abrindo assim mesmo.", Theme.Warning);
            _play.Enabled = true;
            _play.Focus();
            // Returns false but has already enabled play; the caller stops without overwriting
            // this status.
            return false;
        }

        // A null manifest, or a version equal to the saved one, skips the check. A blank version
        // always triggers a full check.
        if (manifesto == null || (!string.IsNullOrWhiteSpace(manifesto.Versao) && manifesto.Versao == estado.Versao))
        {
            EsconderProgresso();
            return true;
        }

        try
        {
            using (var cts = new CancellationTokenSource())
            {
                // The check runs on the thread pool so the window stays responsive.
                List<ArquivoManifesto> pendentes = await Task.Run(() => atualizador.Verificar(manifesto, estado, cts.Token));

                if (pendentes.Count > 0)
                {
                    double tamanhoMb = pendentes.Sum(p => p.Tamanho) / (1024.0 * 1024.0);
                    SetStatus($"Baixando atualização ({pendentes.Count} arquivo(s), {tamanhoMb:N1} MB)...", Theme.TextDim);
                    await atualizador.BaixarAsync(manifesto, pendentes, estado, cts.Token);
                }

                // The version is saved only after every download succeeds, so an interrupted
                // update is checked again next time.
                estado.Versao = manifesto.Versao;
                estado.Salvar(_baseDir);
                EsconderProgresso();
                _atualizacaoPendente = false;
                _play.Text = "COMEÇAR O JOGO";
                return true;
            }
        }
        catch (Exception ex)
        {
            // The state is saved even on failure, keeping whatever BaixarAsync already recorded.
            estado.Salvar(_baseDir);
            EsconderProgresso();
            SetStatus("A atualização falhou.", Theme.Danger);
            ShowError("Não foi possível atualizar o jogo", ex.Message);

            // Entrar no jogo desatualizado costuma dar "Versão incorreta", que parece
            // bug do cliente. O botao passa a servir para tentar de novo.
            _atualizacaoPendente = true;
            _play.Text = "TENTAR DE NOVO";
            _play.Enabled = true;
            return false;
        }
    }

    /// <summary>
    /// Called through Progress&lt;T&gt;, which reports on the UI thread that created it.
    /// </summary>
    private void MostrarProgresso(ProgressoAtualizacao p)
    {
        _status.Text = p.Texto;
        _status.ForeColor = Theme.TextDim;

        if (!_progresso.Visible)
        {
            _progresso.Visible = true;
            _detalhe.Visible = true;
            _register.Visible = false;
            _site.Visible = false;
        }

        // Both bars use a 0..1000 scale for finer steps.
        _progresso.Value = Fracao(p.Feito, p.Total);
        _detalhe.Text = p.Detalhe;

        // Barra do arquivo atual, so quando o progresso informa o tamanho dele, e
        // escondida quando o arquivo acaba.
        bool mostrarArquivo = p.ArquivoTotal > 0;
        if (_progressoArquivo.Visible != mostrarArquivo) _progressoArquivo.Visible = mostrarArquivo;
        if (mostrarArquivo) _progressoArquivo.Value = Fracao(p.ArquivoFeito, p.ArquivoTotal);
    }

    /// <summary>
    /// Clamped so overshoot or a negative value never throws on assignment. Example: 47,300,000 of
    /// 118,000,000 gives 400.
    /// </summary>
    private static int Fracao(long feito, long total)
        => total > 0 ? (int)Math.Clamp(feito * 1000L / total, 0, 1000) : 0;

    private void EsconderProgresso()
    {
        _progresso.Visible = false;
        _progressoArquivo.Visible = false;
        _detalhe.Visible = false;
        _register.Visible = true;
        _site.Visible = true;
    }

    private async void OnPlayClicked(object? sender, EventArgs e)
    {
        // Null only before initialization has finished or when it failed.
        if (_local == null || _remote == null || _resolvedIp == null) return;
        _play.Enabled = false;

        // Tentativa anterior falhou: o botao serve para tentar de novo, sem reabrir
        // o launcher.
        if (_atualizacaoPendente)
        {
            // Retry path: it updates only and does not start the game. A second click is needed.
            if (!await AtualizarAsync()) return; // AtualizarAsync reativa o botao
            SetStatus("Pronto para jogar.", Theme.Success);
            _play.Enabled = true;
            return;
        }

        try
        {
            string gameIniPath = Path.Combine(_baseDir, _local.GameIni);
            if (!File.Exists(gameIniPath))
                throw new FileNotFoundException($"'{_local.GameIni}' não foi encontrado em:\n{_baseDir}" +
                    "\n\nO Launcher.exe precisa ficar dentro da pasta do cliente, junto do Game.exe.");

            // O IP vai resolvido para numero (o cliente do MU nao aceita nome) e a
            // porta e a informada pelo servidor.
            IniFile.Write(gameIniPath, "ConnectServer", "IP", _resolvedIp);
            IniFile.Write(gameIniPath, "ConnectServer", "Port", _remote.Port.ToString());

            string exe = Path.Combine(_baseDir, _local.GameExecutable);
            if (!File.Exists(exe))
                throw new FileNotFoundException($"'{_local.GameExecutable}' não foi encontrado em:\n{_baseDir}");

            // Regrava o IP dentro do Game.exe tambem. O cliente carrega o EXE antes de
            // ler o .ini, entao o endereco que vale e o que esta no EXE - sem isso, o
            // servidor novo so funciona com quem tem o Game.exe mais recente.
            if (_local.LegacyIps.Length > 0)
            {
                // Throws on I/O errors, which the catch below shows to the player.
                ExecutablePatcher.Resultado patch = ExecutablePatcher.Aplicar(exe, _local.LegacyIps, _resolvedIp);
                if (patch.Alterado)
                    SetStatus($"Endereço do servidor atualizado ({patch.Trocas}). Abrindo...", Theme.Success);

                // So aborta quando o endereco novo nao cabe no executavel; nada a
                // trocar ou nada encontrado seguem para abrir o jogo.
                else if (patch.Detalhe.StartsWith("o endereço", StringComparison.OrdinalIgnoreCase) ||
                         patch.Detalhe.StartsWith("o endereco", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(patch.Detalhe);
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = _baseDir,
                UseShellExecute = false
            });

            Close();
        }
        catch (Exception ex)
        {
            _play.Enabled = true;
            SetStatus("Falha ao iniciar o jogo.", Theme.Danger);
            ShowError("Não foi possível iniciar o jogo", ex.Message);
        }
    }

    // Endereco do site: do remoto (site_url) ou, na falta dele, do IP ja resolvido.
    private string? UrlDoSite()
    {
        string? site = _remote?.SiteUrl;
        // The trailing slash is removed so "/cadastrar.php" can be appended without a double
        // slash.
        if (!string.IsNullOrWhiteSpace(site)) return site.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(_resolvedIp)) return "http://" + _resolvedIp;
        return null;
    }

    private void Abrir(string? url, string oQue)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            ShowError("Não foi possível abrir " + oQue,
                "O endereço do site ainda não é conhecido. Espere o launcher terminar de " +
                "consultar o servidor e tente de novo.");
            return;
        }

        // Only http/https URLs are opened through the shell, so a URL from the server cannot
        // launch a local file or another handler.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? endereco) ||
            (endereco.Scheme != Uri.UriSchemeHttp && endereco.Scheme != Uri.UriSchemeHttps))
        {
            ShowError("Não foi possível abrir " + oQue,
                "O endereço informado pelo servidor não é uma página da web (http ou https).");
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = endereco.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError("Não foi possível abrir " + oQue, ex.Message);
        }
    }

    private void OnRegisterClicked(object? sender, EventArgs e)
    {
        // O servidor pode informar a URL exata da pagina de cadastro; sem ela, monta
        // o caminho na raiz do site.
        string? url = _remote?.RegisterUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            string? site = UrlDoSite();
            // A null site carries through to Abrir, which shows the "not yet known" message.
            url = site == null ? null : site + "/cadastrar.php";
        }

        Abrir(url, "a página de cadastro");
    }

    private void OnSiteClicked(object? sender, EventArgs e) => Abrir(UrlDoSite(), "o site");

    private void OnSettingsClicked(object? sender, EventArgs e)
    {
        if (_local == null) return;

        string gameIniPath = Path.Combine(_baseDir, _local.GameIni);
        if (!File.Exists(gameIniPath))
        {
            ShowError("Configurações indisponíveis", $"'{_local.GameIni}' não foi encontrado em:\n{_baseDir}");
            return;
        }

        using var dialog = new SettingsForm(gameIniPath);
        dialog.ShowDialog(this);
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
        _statusDot = color;
        Invalidate();
    }

    private static void ShowError(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases only the background image this form loaded; the child controls are disposed by
        // the base class.
        if (disposing) _background?.Dispose();
        base.Dispose(disposing);
    }
}
