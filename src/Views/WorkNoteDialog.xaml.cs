/*
 * Modal dialog that collects either a task name (Start mode) or a free-text note (Pause and End
 * modes) and reports acceptance through DialogResult. A constructor fixes the mode, shows the
 * matching input panel and hides the other, and styles the title and OK button. Ok_Click checks
 * only the field that mode shows, then closes with true. Callers read the trimmed values through
 * SelectedFeature or Note.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WorkSessionTracker.Desktop.Views;

public partial class WorkNoteDialog : Window
{
    /// <summary>
    /// MaxLength only limits what is typed, so a longer item picked from the drop-down still gets
    /// through to the length check in Ok_Click.
    /// </summary>
    private const int MaxFeatureLength = 40;
    /// <summary>
    /// Set once by either constructor; Start makes Ok_Click check the combo box, and any other mode
    /// makes it check the note.
    /// </summary>
    private readonly DialogMode _mode;

    public enum DialogMode
    {
        Start,
        Pause,
        End
    }

    /// <summary>作業名入力値（結果取得用）</summary>
    public string SelectedFeature => FeatureComboBox.Text.Trim();

    /// <summary>備考欄の結果取得用</summary>
    public string Note => NoteTextBox.Text.Trim();

    /// <summary>備考欄の結果取得用エイリアス</summary>
    public string NoteText => Note;

    /// <summary>
    /// モードを指定したコンストラクタ。
    /// Start: 作業名を入力
    /// Pause: 中断理由を入力
    /// End: 完了報告を入力
    /// </summary>
    public WorkNoteDialog(DialogMode mode, IEnumerable<string>? features = null)
    {
        InitializeComponent();
        _mode = mode;

        switch (mode)
        {
            case DialogMode.Start:
                TitleText.Text = "Type or Select Task";
                FeaturePanel.Visibility = Visibility.Visible;
                NotePanel.Visibility = Visibility.Collapsed;
                OkButton.Background = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));

                if (features != null)
                {
                    foreach (var f in features)
                    {
                        FeatureComboBox.Items.Add(f);
                    }
                }

                // 入力欄の長さ制限を適用する
                FeatureComboBox.Loaded += (s, e) =>
                {
                    if (FeatureComboBox.Template.FindName("PART_EditableTextBox", FeatureComboBox) is TextBox textBox)
                    {
                        textBox.MaxLength = MaxFeatureLength;
                    }
                };
                break;

            case DialogMode.Pause:
                TitleText.Text = "Pause Work";
                FeaturePanel.Visibility = Visibility.Collapsed;
                NotePanel.Visibility = Visibility.Visible;
                OkButton.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
                break;

            case DialogMode.End:
                TitleText.Text = "End Work";
                FeaturePanel.Visibility = Visibility.Collapsed;
                NotePanel.Visibility = Visibility.Visible;
                OkButton.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                break;
        }
    }

    /// <summary>
    /// カスタムタイトルとプロンプトを受け取るコンストラクタ
    /// （中断の理由の入力に利用）
    /// </summary>
    public WorkNoteDialog(string title, string prompt)
    {
        InitializeComponent();
        // Pause mode makes Ok_Click check the note box, which is the only visible field.
        _mode = DialogMode.Pause;
        TitleText.Text = title;
        FeaturePanel.Visibility = Visibility.Collapsed;
        NotePanel.Visibility = Visibility.Visible;
        // The prompt is shown only as a tooltip on the note box.
        NoteTextBox.ToolTip = prompt;
        OkButton.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // 入力チェック
        bool isInvalid = _mode == DialogMode.Start
            ? string.IsNullOrWhiteSpace(FeatureComboBox.Text)
            : string.IsNullOrWhiteSpace(NoteTextBox.Text);

        if (isInvalid)
        {
            ValidationText.Text = "This field is required.";
            ValidationText.Visibility = Visibility.Visible;
            return;
        }

        // Length is measured after trimming, matching what SelectedFeature returns; a 41-character
        // entry with one trailing space trims to 40 and passes.
        if (_mode == DialogMode.Start && FeatureComboBox.Text.Trim().Length > MaxFeatureLength)
        {
            ValidationText.Text = $"Task name must be {MaxFeatureLength} characters or less.";
            ValidationText.Visibility = Visibility.Visible;
            return;
        }

        // ShowDialog returns this true, and only then do SelectedFeature and Note hold validated
        // input.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
