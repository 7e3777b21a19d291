/*
 * A fixed-size dialog collects the server address, enrollment key and computer name, then calls
 * Program.Enroll when the button is pressed. The constructor lays out a dark header and three labelled
 * text boxes at absolute pixel positions, designed at 96 DPI and scaled for other screens. Run
 * shows the dialog modally and returns true only after Program.Enroll completes without throwing,
 * because only then is DialogResult set to OK. A failure keeps the dialog open, shows a message
 * under the button and re-enables the button so the user can try again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// First-run enrollment: the support server's address, the key handed out with it and the
// name this computer should appear under.
internal class SetupForm : Form
{
    private readonly TextBox server = new TextBox();
    private readonly TextBox key = new TextBox();
    private readonly TextBox name = new TextBox();
    /// <summary>
    /// MaximumSize caps the width at 368, the width of the text boxes, while AutoSize lets the
    /// label grow downward as the message wraps.
    /// </summary>
    private readonly Label err = new Label
    {
        ForeColor = Color.Firebrick,
        AutoSize = true,
        MaximumSize = new Size(368, 0),
        Left = 36,
        Top = 394,
    };
    private readonly Button go = new Button
    {
        Text = "Connect this computer",
        Left = 36,
        Top = 344,
        Width = 368,
        Height = 42,
        FlatStyle = FlatStyle.Flat,
        BackColor = Brand.Teal,
        ForeColor = Color.White,
        Font = new Font("Segoe UI Semibold", 11f),
        Cursor = Cursors.Hand,
    };

    private SetupForm(string pcName)
    {
        // All Left/Top/Size values in this form are 96-DPI pixels, and these two settings scale
        // them when the screen DPI differs.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "RalriTra Streamer - Setup";
        Icon = Brand.Icon(false);
        ClientSize = new Size(440, 500);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        var header = new Panel { Dock = DockStyle.Top, Height = 128, BackColor = Brand.Dark };
        header.Controls.Add(new PictureBox
        {
            Image = Brand.Logo(64),
            SizeMode = PictureBoxSizeMode.Zoom,
            Left = 36, Top = 32, Width = 64, Height = 64,
        });
        header.Controls.Add(new Label
        {
            Text = "RalriTra",
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 18f),
            Left = 112, Top = 34, AutoSize = true,
        });
        header.Controls.Add(new Label
        {
            Text = "Streamer setup",
            ForeColor = Brand.Cyan,
            Left = 114, Top = 72, AutoSize = true,
        });
        Controls.Add(header);

        // Each label goes at the given top and its box 24 pixels lower. Fields 68 apart put the
        // last box at 304, clear of the button at 344.
        AddField("Server address", server, 144, "e.g. 192.168.1.10:5080");
        AddField("Enrollment key", key, 212, "Given to you by RalriTra");
        AddField("Computer name", name, 280, "");
        // The name box starts filled with pcName. If the user clears it, the click handler sends
        // pcName anyway.
        name.Text = pcName;

        go.FlatAppearance.BorderSize = 0;
        Controls.Add(go);
        Controls.Add(err);
        // Pressing Enter in any text box clicks go.
        AcceptButton = go;

        go.Click += async (_, _) =>
        {
            err.Text = "";
            // Only the address and key are required; a blank name is allowed.
            if (server.Text.Trim() == "" || key.Text.Trim() == "")
            {
                err.Text = "Enter the server address and enrollment key.";
                return;
            }
            // The button stays disabled during the await, so a second click cannot start another
            // enrollment.
            go.Enabled = false;
            go.Text = "Connecting...";
            try
            {
                // The address is passed untrimmed while the key and name are trimmed; the last two
                // arguments are fixed as null and false.
                await Program.Enroll(server.Text, key.Text.Trim(),
                    name.Text.Trim() == "" ? pcName : name.Text.Trim(), null, false);
                // Setting DialogResult on a modal form closes it, and ShowDialog in Run then
                // returns OK.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Log.Write("enroll failed: " + ex.Message);
                // Any exception whose message contains "401" is reported as a rejected key.
                // Everything else is shown as a connection failure with the raw message.
                err.Text = ex.Message.Contains("401")
                    ? "That enrollment key was not accepted."
                    : "Could not reach the server: " + ex.Message;
                go.Enabled = true;
                go.Text = "Connect this computer";
            }
        };
    }

    private void AddField(string label, TextBox box, int top, string hint)
    {
        Controls.Add(new Label { Text = label, ForeColor = Color.DimGray, Left = 36, Top = top, AutoSize = true });
        box.Left = 36;
        box.Top = top + 24;
        box.Width = 368;
        box.PlaceholderText = hint;
        box.Font = new Font("Segoe UI", 11f);
        Controls.Add(box);
    }

    /// <summary>
    /// Create returns the form without showing it, leaving display and disposal to the caller,
    /// whereas Run shows the form and disposes it.
    /// </summary>
    public static SetupForm Create(string pcName) => new SetupForm(pcName);

    public static bool Run(string pcName)
    {
        using (var form = new SetupForm(pcName))
            return form.ShowDialog() == DialogResult.OK;
    }
}
