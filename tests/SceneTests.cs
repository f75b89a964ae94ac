/*
 * Tests a PointSpriteScene in a shown form by rendering it, capturing the picture and measuring
 * the box around its bright pixels. Each test builds a new form, control and scene, and the scene
 * is set before the form is shown. Mouse input is simulated by calling the control's protected
 * handlers through reflection.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GLSharp;
using GLSharp_template;
using OpenTK.Graphics.OpenGL;
using Xunit;

public class SceneTests : IDisposable
{
	private Form form = new Form();
	private RenderingControl control = new RenderingControl();
	private PointSpriteScene scene;

	public SceneTests()
	{
		this.control.Dock = DockStyle.Fill;
		this.form.Controls.Add(this.control);
		this.scene = new PointSpriteScene();
		this.control.Scene = this.scene;
		this.form.Show();
	}

	public void Dispose()
	{
		// Clears the thread's current GL context before the form and its window are disposed.
		OpenTK.Graphics.GraphicsContext.CurrentContext.MakeCurrent(null);
		this.form.Dispose();
	}

	// 描画して明るい画素を囲む矩形を返す (表示直後の描画は失われることがある)
	private Rectangle Lit()
	{
		// Makes up to 51 attempts, 100 ms apart, and returns the last box even when it is empty,
		// instead of looping forever.
		for (int i = 0; ; i++)
		{
			this.control.Refresh();
			Bitmap bitmap = this.scene.CaptureImage();
			Rectangle lit = Rectangle.Empty;
			// A pixel counts as lit when its red channel exceeds 128. For example, lit pixels at
			// (3,5) and (7,2) give a box at X 3, Y 2 with width 5 and height 4.
			for (int x = 0; x < bitmap.Width; x++)
				for (int y = 0; y < bitmap.Height; y++)
					if (bitmap.GetPixel(x, y).R > 128)
						lit = lit.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(lit, new Rectangle(x, y, 1, 1));
			if (!lit.IsEmpty || i == 50) return lit;
			Thread.Sleep(100);
		}
	}

	private void Drag(MouseButtons buttons, int dx, int dy)
	{
		// Presses at the origin and then moves by (dx, dy) with the same buttons held; no
		// button-up event is sent.
		this.Mouse("OnMouseDown", buttons, 0, 0);
		this.Mouse("OnMouseMove", buttons, dx, dy);
	}

	private void Mouse(string handler, MouseButtons buttons, int x, int y)
	{
		typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(this.control, new object[] { new MouseEventArgs(buttons, 1, x, y, 0) });
	}

	[Fact]
	public void DrawsParticlesOnBackGroundColor()
	{
		// 黒い隅は透明
		int[] texels = new int[256];
		GL.GetTexImage(TextureTarget.Texture2D, 0, PixelFormat.Bgra, PixelType.UnsignedByte, texels);
		Assert.Equal(0, texels[0]);
		this.scene.BackGroundColor = Color.Blue;
		Assert.False(this.Lit().IsEmpty);
		Assert.Equal(Color.FromArgb(0, Color.Blue), this.scene.CaptureImage().GetPixel(0, 0));
	}

	[Fact]
	public void DragsZoomPanRotateAndResetView()
	{
		Rectangle first = this.Lit();
		// Dragging up 40 pixels with the right button is expected to zoom in, so the box grows by
		// more than 10% each way.
		this.Drag(MouseButtons.Right, 0, -40);
		Rectangle zoomed = this.Lit();
		Assert.True(zoomed.Width > first.Width * 1.1 && zoomed.Height > first.Height * 1.1);
		this.Drag(MouseButtons.Left, 20, 20);
		Rectangle panned = this.Lit();
		Assert.True(panned.X < zoomed.X - 10 && panned.Y < zoomed.Y - 10);
		this.Drag(MouseButtons.Left | MouseButtons.Right, 40, 40);
		Rectangle rotated = this.Lit();
		Assert.True(rotated.Width < panned.Width * 0.9 && rotated.Height < panned.Height * 0.9);
		this.scene.ResetView();
		Assert.Equal(first, this.Lit());
	}

	[Fact]
	public void IsUseBlendingSwitchesBlend()
	{
		this.scene.IsUseBlending = false;
		this.control.Refresh();
		// Refresh paints synchronously, so the blend state checked here is the one the scene left
		// during rendering.
		Assert.False(GL.IsEnabled(EnableCap.Blend));
		this.scene.IsUseBlending = true;
		this.control.Refresh();
		Assert.True(GL.IsEnabled(EnableCap.Blend));
	}

	[Fact]
	public void WiderWindowKeepsPictureUnstretched()
	{
		Rectangle first = this.Lit();
		this.form.Width += 200;
		Rectangle wide = this.Lit();
		Assert.InRange(wide.Width - first.Width, -2, 2);
		Assert.InRange(wide.Height - first.Height, -2, 2);
		// Widening the form by 200 pixels must keep the picture's size within 2 pixels and shift
		// it right by about half that, so it stays centred and unstretched.
		Assert.InRange(wide.X - first.X, 98, 102);
	}
}
