/*
 * Builds a bare 800 by 450 window with font-based scaling, and disposes its component container
 * along with the form.
 */
namespace Outreach.Local.App;

public class Form1 : Form
{
    private System.ComponentModel.IContainer components;

    public Form1()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(800, 450);
        Text = "Form1";
    }
}
