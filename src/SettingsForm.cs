namespace TaldaRa.Launcher;

// Opcoes do jogo na secao [Option] do game.ini: resolucao, modo janela, musica e som.
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// All four options are read from and written to this one section.
    /// </summary>
    internal const string Secao = "Option";
    private static readonly string[] Resolucoes = ["640x480", "800x600", "1024x768", "1280x1024"];

    private readonly string _gameIniPath;
    private readonly ComboBox _resolucao;
    private readonly CheckBox _janela;
    private readonly CheckBox _musica;
    private readonly CheckBox _som;

    public SettingsForm(string gameIniPath)
    {
        _gameIniPath = gameIniPath;

        Text = "Configurações";
        ClientSize = new Size(300, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Panel;
        ForeColor = Theme.Cream;
        Font = Theme.Ui(9f);

        var rotulo = new Label { Text = "Resolução", AutoSize = true, Location = new Point(24, 27) };
        // DropDownList restricts the choice to items in the list.
        _resolucao = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(120, 24, 156, 24) };
        _resolucao.Items.AddRange(Resolucoes);
        _janela = Opcao("Modo janela", 62);
        _musica = Opcao("Música", 90);
        _som = Opcao("Som", 118);

        var salvar = new ThemedButton { Text = "Salvar", Kind = ButtonKind.Primary, Bounds = new Rectangle(96, 160, 88, 30) };
        // Saving happens before DialogResult is set, because setting it closes the modal dialog.
        salvar.Click += (_, _) => { Salvar(); DialogResult = DialogResult.OK; };
        var cancelar = new ThemedButton { Text = "Cancelar", Kind = ButtonKind.Secondary, Bounds = new Rectangle(190, 160, 88, 30) };
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // Esc triggers the cancel button.
        CancelButton = cancelar;

        Controls.AddRange([rotulo, _resolucao, _janela, _musica, _som, salvar, cancelar]);

        // Missing keys fall back to these defaults.
        string resolucao = IniFile.Read(_gameIniPath, Secao, "Resolution", "800x600");
        // A resolution not in the list is added so that an unedited save writes it back unchanged.
        if (!_resolucao.Items.Contains(resolucao)) _resolucao.Items.Add(resolucao);
        _resolucao.SelectedItem = resolucao;
        // Only the exact string "1" counts as enabled.
        _janela.Checked = IniFile.Read(_gameIniPath, Secao, "WindowMode", "0") == "1";
        _musica.Checked = IniFile.Read(_gameIniPath, Secao, "Music", "1") == "1";
        _som.Checked = IniFile.Read(_gameIniPath, Secao, "Sound", "1") == "1";
    }

    private static CheckBox Opcao(string texto, int y)
        => new() { Text = texto, Bounds = new Rectangle(24, y, 252, 24), BackColor = Theme.Panel };

    /// <summary>
    /// All four keys are always written, so any key missing from the file is added with the value
    /// shown.
    /// </summary>
    internal void Salvar()
    {
        // Every item is a string and one is selected in the constructor, so the cast holds.
        IniFile.Write(_gameIniPath, Secao, "Resolution", (string)_resolucao.SelectedItem);
        IniFile.Write(_gameIniPath, Secao, "WindowMode", _janela.Checked ? "1" : "0");
        IniFile.Write(_gameIniPath, Secao, "Music", _musica.Checked ? "1" : "0");
        IniFile.Write(_gameIniPath, Secao, "Sound", _som.Checked ? "1" : "0");
    }
}
