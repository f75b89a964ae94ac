// GLSharp ライブラリのスタンドイン: 呼ばれるメンバーだけを OpenTK 2.0 で実装
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;
using GLPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace GLSharp
{
	public abstract class Scene
	{
		public FrameController FrameController;
		public RenderingControl RenderingControl;

		public Scene(FrameController frameController)
		{
			this.FrameController = frameController;
		}

		protected RenderingControl Context
		{
			get { return this.RenderingControl; }
		}

		internal void SetTo(RenderingControl control)
		{
			this.RenderingControl = control;
			this.OnSetToRenderingControl(EventArgs.Empty);
			this.FrameController.Start(control);
		}

		internal void RemoveFrom()
		{
			this.OnPreRemovedFromRenderingControl(EventArgs.Empty);
		}

		internal void Render()
		{
			this.RenderScene();
		}

		protected abstract void OnSetToRenderingControl(EventArgs e);
		protected abstract void OnPreRemovedFromRenderingControl(EventArgs e);
		protected abstract void RenderScene();
		public abstract void OnClientSizeChanged();
		public abstract void OnMouseDown(MouseEventArgs e);
		public abstract void OnMouseMove(MouseEventArgs e);
		public abstract void OnMouseWheel(MouseEventArgs e);
	}

	public class RenderingControl : Control
	{
		private IWindowInfo windowInfo;
		private GraphicsContext context;
		private Scene scene;

		public RenderingControl()
		{
			IntPtr handle = this.Handle;
			Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
			Func<string, object> field = name => x11.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			this.windowInfo = Utilities.CreateX11WindowInfo((IntPtr)field("DisplayHandle"), (int)field("ScreenNo"), handle, (IntPtr)field("RootWindow"), IntPtr.Zero);
			// フロントバッファを読めるようにシングルバッファ
			this.context = new GraphicsContext(new GraphicsMode(32, 24, 0, 0, 0, 1), this.windowInfo);
			this.MakeCurrent();
			this.context.LoadAll();
			this.SetStyle(ControlStyles.Opaque, true);
		}

		public Scene Scene
		{
			get { return this.scene; }
			set
			{
				if (this.scene != null) this.scene.RemoveFrom();
				this.scene = value;
				value.SetTo(this);
			}
		}

		public void MakeCurrent()
		{
			this.context.MakeCurrent(this.windowInfo);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			this.MakeCurrent();
			this.scene.Render();
			this.context.SwapBuffers();
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			if (this.scene != null) this.scene.OnClientSizeChanged();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.scene.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			this.scene.OnMouseMove(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			this.scene.OnMouseWheel(e);
		}
	}

	public abstract class FrameController
	{
		internal virtual void Start(Control control)
		{
		}
	}

	// 無効化されたときだけ描画する
	public class ImmediateFrameController : FrameController
	{
	}

	public enum FpsAccuracy { Accurate }

	public class FpsController : FrameController
	{
		public int Fps;
		public FpsAccuracy Accuracy;

		internal override void Start(Control control)
		{
			Timer timer = new Timer();
			timer.Interval = 1000 / this.Fps;
			timer.Tick += (s, e) => control.Invalidate();
			timer.Start();
		}
	}

	public class Camera
	{
		public float[] position;
		public float[] center;
		public float[] up;
		public float zFar;
		public float orthoHeight;
		private float fovy;
		private float aspect;

		public Camera(float px, float py, float pz, float cx, float cy, float cz, float ux, float uy, float uz)
		{
			this.position = new[] { px, py, pz };
			this.center = new[] { cx, cy, cz };
			this.up = new[] { ux, uy, uz };
		}

		private static Vector3 V(float[] v)
		{
			return new Vector3(v[0], v[1], v[2]);
		}

		private static void Set(float[] v, Vector3 value)
		{
			v[0] = value.X; v[1] = value.Y; v[2] = value.Z;
		}

		private Vector3 Right
		{
			get { return Vector3.Normalize(Vector3.Cross(V(this.center) - V(this.position), V(this.up))); }
		}

		public void SetFovyFromOrthoHeight()
		{
			this.fovy = 2 * (float)Math.Atan(this.orthoHeight / 2 / this.GetDistanceFromCenter());
		}

		public void SetAspect(Size size)
		{
			this.aspect = (float)size.Width / size.Height;
		}

		public void ApplyProjection()
		{
			Matrix4 m = Matrix4.CreatePerspectiveFieldOfView(this.fovy, this.aspect, 0.1f, this.zFar);
			GL.MultMatrix(ref m);
		}

		public void ApplyView()
		{
			Matrix4 m = Matrix4.LookAt(V(this.position), V(this.center), V(this.up));
			GL.MultMatrix(ref m);
		}

		public float GetDistanceFromCenter()
		{
			return (V(this.position) - V(this.center)).Length;
		}

		public void TranslateOnViewWithCenter(float dx, float dy, float dz)
		{
			// up は視線に直交する単位ベクトルのまま
			Vector3 d = this.Right * dx + V(this.up) * dy + Vector3.Normalize(V(this.center) - V(this.position)) * dz;
			Set(this.position, V(this.position) + d);
			Set(this.center, V(this.center) + d);
		}

		public void Zoom(float rate)
		{
			Set(this.position, V(this.center) + (V(this.position) - V(this.center)) / rate);
		}

		public void RotateH(float deg)
		{
			this.Rotate(V(this.up), deg);
		}

		public void RotateV(float deg)
		{
			this.Rotate(this.Right, deg);
		}

		private void Rotate(Vector3 axis, float deg)
		{
			Quaternion q = Quaternion.FromAxisAngle(axis, MathHelper.DegreesToRadians(deg));
			Set(this.position, V(this.center) + Vector3.Transform(V(this.position) - V(this.center), q));
			Set(this.up, Vector3.Transform(V(this.up), q));
		}
	}

	public class Texture2D
	{
		private int id;

		public Texture2D(Bitmap bitmap, string name, bool mipmap)
		{
			this.id = GL.GenTexture();
			this.Bind();
			BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, data.Width, data.Height, 0, GLPixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
			bitmap.UnlockBits(data);
		}

		public void Bind()
		{
			GL.BindTexture(TextureTarget.Texture2D, this.id);
		}
	}

	public static class Capture
	{
		public static Bitmap CaptureBufferAsBitmapRGBA(ReadBufferMode mode, int x, int y, int width, int height, bool flip)
		{
			Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			GL.ReadBuffer(mode);
			GL.ReadPixels(x, y, width, height, GLPixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
			bitmap.UnlockBits(data);
			if (flip) bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
			return bitmap;
		}
	}

	public class GLException : Exception
	{
		public GLException(ErrorCode code) : base(code.ToString())
		{
		}
	}

	public class EmptyRenderingParams
	{
	}

	public class Material
	{
		public Material(string name, float r, float g, float b, float a)
		{
		}
	}
}
