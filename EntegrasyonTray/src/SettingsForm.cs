/*
 * Modal settings dialog with four text boxes in label order, passwords masked, and a demo check
 * box. Save checks for blanks, builds Result and closes with OK, while Cancel or Esc closes
 * without setting Result.
 */
using Entegrasyon.Core.Infrastructure.Persistence;

namespace Entegrasyon.Tray;

/// <summary>Farmazon ve AlteNex hesap bilgileri; boş alanla kaydedilmez.</summary>
internal sealed class SettingsForm : Form
{
    private static readonly string[] Labels = ["Farmazon kullanıcı adı", "Farmazon parolası", "AlteNex takma adı", "AlteNex parolası"];

    /// <summary>
    /// Stays null until Save succeeds, so read it only after an OK result.
    /// </summary>
    public Credentials Result { get; private set; } = null!;

    public SettingsForm(Credentials? current)
    {
        Text = "AlteNex Entegrasyon — Ayarlar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var values = new[] { current?.FarmazonUser, current?.FarmazonPassword, current?.AlteNexNick, current?.AlteNexPassword };
        // Odd indexes hold the passwords, so those boxes are masked; a null current value leaves a
        // box empty.
        var boxes = values.Select((v, i) => new TextBox { Text = v, Width = 220, UseSystemPasswordChar = i % 2 == 1 }).ToArray();
        var demo = new CheckBox { Text = "Demo", Checked = current?.Demo ?? false, AutoSize = true };
        var save = new Button { Text = "Kaydet" };
        var cancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel };
        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
        for (var i = 0; i < boxes.Length; i++)
        {
            table.Controls.Add(new Label { Text = Labels[i], AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(boxes[i]);
        }
        // The empty label fills the first column so the check box sits beside the fields, and Save
        // and Cancel then share a row.
        table.Controls.AddRange([new Label(), demo, save, cancel]);
        Controls.Add(table);
        AcceptButton = save;
        CancelButton = cancel;
        save.Click += (_, _) =>
        {
            // A field of only spaces counts as empty, passwords included, though passwords are
            // stored untrimmed below.
            var empty = Array.FindIndex(boxes, b => b.Text.Trim().Length == 0);
            if (empty >= 0)
            {
                MessageBox.Show(this, Labels[empty] + " boş bırakılamaz.", Text);
                boxes[empty].Focus();
                return;
            }
            Result = new Credentials(boxes[0].Text.Trim(), boxes[1].Text, boxes[2].Text.Trim(), boxes[3].Text, demo.Checked);
            DialogResult = DialogResult.OK;
        };
    }
}
