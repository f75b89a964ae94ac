/*
 * Opens a form filled by a rendering control, attaches a point sprite scene to that control, and
 * runs the message loop until the form closes.
 */
using System;
using System.Windows.Forms;
using GLSharp;

namespace GLSharp_template
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Form form = new Form();
			RenderingControl renderingControl = new RenderingControl();
			renderingControl.Dock = DockStyle.Fill;
			form.Controls.Add(renderingControl);
			renderingControl.Scene = new PointSpriteScene();
			Application.Run(form);
		}
	}
}
