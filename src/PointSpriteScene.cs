/*
 * Renders a Gumowski particle cloud as textured point sprites that a mouse-driven camera can move.
 * The constructor loads an embedded bitmap, converts it to 32-bit ARGB, makes near-black pixels
 * transparent and uploads it as a linear-filtered texture. OnSetToRenderingControl sets the fixed
 * GL state, builds the camera and creates the particle system, so it must run before RenderScene.
 * Each frame clears the buffers, applies the camera view, picks additive or no blending, and draws
 * the particles with sprite, texture and alpha test switched on only around the draw.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using GLSharp;
using System.Windows.Forms;

using System.Reflection;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Timer = System.Timers.Timer;


namespace GLSharp_template
{
	/// <summary>
	/// サンプル ポイントスプライト用Scene
	/// </summary>
	public class PointSpriteScene : GLSharp.Scene
	{
		/// <summary> カメラの初期位置 </summary>
		private const float InitCameraDist = 50;

		private Camera cam;
		private EmptyRenderingParams renderingParams;
		private FpsController fpsController;

		/// <summary> 背景色設定用の変数 </summary>
		public Color BackGroundColor = Color.Black;
		public bool IsUseBlending = true;
		public GumowskiParticle gps;
		private Material material;


		// テクスチャ用マテリアル
		private Bitmap bmp;
		private Bitmap bmp2;
		private Texture2D tex;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PointSpriteScene() : base(new ImmediateFrameController())
		{
			this.fpsController = new FpsController();
			this.fpsController.Fps = 60;
			this.fpsController.Accuracy = FpsAccuracy.Accurate;
			this.FrameController = this.fpsController;


			// テクスチャを準備
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			bmp = new Bitmap(myAssembly.GetManifestResourceStream("GLSharp_template.particle2.bmp"));

			// 32bitARGBに変換
			Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
			// Locking with Format32bppArgb gives an ARGB buffer whatever the resource's own
			// format; the outer Bitmap constructor copies the wrapped Scan0 memory, so bmp2 stays
			// valid after UnlockBits.
			System.Drawing.Imaging.BitmapData bdata = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			bmp2 = new Bitmap(new Bitmap(bdata.Width, bdata.Height, bdata.Stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, bdata.Scan0));
			bmp.UnlockBits(bdata);

			// 背景RGB値を抜いて白色の点像だけのビットマップを再生
			int r = 0;
			int g = 0;
			int b = 0;

			for (int i = 0; i < bmp2.Width; i++)
			{
				for (int j = 0; j < bmp2.Height; j++)
				{
					r = bmp2.GetPixel(i, j).R;
					g = bmp2.GetPixel(i, j).G;
					b = bmp2.GetPixel(i, j).B;
					// A pixel counts as background only when every channel is at most 10: (8,5,10)
					// gets alpha 0, while (11,0,0) stays fully opaque with its colour unchanged.
					if (r <= 10 && g <= 10 && b <= 10)
					{
						bmp2.SetPixel(i, j, Color.FromArgb(0, r, g, b));
					}
					else
					{
						bmp2.SetPixel(i, j, Color.FromArgb(0xFF, r, g, b));
					}
				}
			}

			// テクスチャを設定
			setTexture();
		}


		/// <summary>
		/// テクスチャを設定
		/// </summary>
		private void setTexture()
		{
			tex = new Texture2D(bmp2, "particle2", false);
			tex.Bind();

			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);

			// With CoordReplace on, GL generates texture coordinates across each point sprite, so
			// the whole bitmap is mapped onto every point.
			GL.TexEnv(TextureEnvTarget.PointSprite, TextureEnvParameter.CoordReplace, 1);

			// Set the alpha stuff				
			GL.AlphaFunc(AlphaFunction.Greater, 0.5f);
			// Point size is scaled by 1/sqrt(a + b·d + c·d²); at the initial distance of 50 this
			// gives 1/sqrt(1 + 25), about 0.2.
			float[] sprite_att = {
				1.0f,
				0.0f,
				0.01f
			};
			GL.PointParameter(PointParameterName.PointDistanceAttenuation, sprite_att);
		}


		/// <summary>
		/// 画面のカラーを設定
		/// </summary>
		protected override void OnSetToRenderingControl(EventArgs e)
		{
			Context.MakeCurrent();

			this.renderingParams = new EmptyRenderingParams();

			// Eye at (0,0,InitCameraDist) looking at the origin with +Y up; ResetView restores
			// these same vectors.
			this.cam = new Camera(0, 0, InitCameraDist, 0, 0, 0, 0, 1, 0);
			this.cam.zFar = 1000;
			this.cam.orthoHeight = 25;
			this.cam.SetFovyFromOrthoHeight();

			GL.ClearColor(BackGroundColor.R / 255f, BackGroundColor.G / 255f, BackGroundColor.B / 255f, 0);
			GL.Enable(EnableCap.DepthTest);
			GL.DepthFunc(DepthFunction.Lequal);

			GL.Hint(HintTarget.PerspectiveCorrectionHint, HintMode.Nicest);

			GL.Enable(EnableCap.CullFace);
			// Culling both faces drops every polygon, but points are not culled, so the sprites
			// still draw.
			GL.CullFace(CullFaceMode.FrontAndBack);

			GL.LightModel(LightModelParameter.LightModelLocalViewer, 1);

			SetProjection();

			// GumowskiParticle 
			gps = new GumowskiParticle(50000, 0.9, 0.05, -0.485);

			this.material = new Material("sample", 0.0f, 0.2f, 1.0f, 1.0f);
		}


		protected override void OnPreRemovedFromRenderingControl(EventArgs e)
		{
		}

		public void SetProjection()
		{
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadIdentity();
			// The viewport and aspect both follow the control's client size, which is why
			// OnClientSizeChanged calls this method.
			GL.Viewport(0, 0, this.RenderingControl.ClientRectangle.Width, this.RenderingControl.ClientRectangle.Height);
			cam.SetAspect(this.RenderingControl.ClientSize);
			cam.ApplyProjection();
		}


		protected override void RenderScene()
		{
			GL.ClearColor(BackGroundColor.R / 255f, BackGroundColor.G / 255f, BackGroundColor.B / 255f, 0);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadIdentity();
			cam.ApplyView();


			GL.Enable(EnableCap.Normalize);
			// Depth testing is turned off so overlapping sprites all show; with SrcAlpha/One
			// blending their colours add and dense regions brighten.
			GL.Disable(EnableCap.DepthTest);

			if (IsUseBlending)
			{
				GL.Enable(EnableCap.Blend);
				GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.One);
			}
			else
			{
				GL.Disable(EnableCap.Blend);
			}


			drawParticle();

			// Any GL error raised during the frame surfaces here as a GLException instead of being
			// ignored.
			ErrorCode err = GL.GetError();
			if (err != ErrorCode.NoError)
			{
				throw new GLException(err);
			}

			GL.Finish();
		}

		// パーティクルを描画
		private void drawParticle()
		{
			// These states are enabled only around the particle draw and disabled afterwards so
			// later drawing does not inherit them.
			GL.Enable(EnableCap.PointSprite);
			GL.Enable(EnableCap.Texture2D);
			GL.Enable(EnableCap.AlphaTest);

			gps.Show();

			GL.Disable(EnableCap.AlphaTest);
			GL.Disable(EnableCap.PointSprite);
			GL.Disable(EnableCap.Texture2D);
		}

		#region イベント処理

		public override void OnClientSizeChanged()
		{
			this.SetProjection();
		}

		private Point lastPos = new Point();

		public override void OnMouseDown(MouseEventArgs e)
		{
			this.lastPos = e.Location;
		}

		public override void OnMouseMove(MouseEventArgs e)
		{

			float dx = e.X - this.lastPos.X;
			// Y is subtracted in reverse because screen Y grows downward, so dragging up gives a
			// positive dy.
			float dy = this.lastPos.Y - e.Y;
			switch (e.Button)
			{
				case MouseButtons.Left:
					{
						float dist = this.cam.GetDistanceFromCenter();
						// Panning scales with camera distance: at distance 50 a 10-pixel drag
						// moves the view by 1 unit.
						this.cam.TranslateOnViewWithCenter(dist * 0.002f * dx, dist * 0.002f * dy, 0);
						this.RenderingControl.Invalidate();
					}
					break;
				case MouseButtons.Right:
					// Dragging up 20 pixels zooms by a factor of 1.1; dragging down gives a factor
					// below 1.
					this.cam.Zoom(1 + dy * 0.005f);
					this.RenderingControl.Invalidate();
					break;
				case MouseButtons.Left | MouseButtons.Right:
					if (dx != 0) this.cam.RotateH(dx);
					if (dy != 0) this.cam.RotateV(dy);
					this.RenderingControl.Invalidate();
					break;
			}
			// lastPos is updated for every button state so the next move computes a fresh delta.
			lastPos = e.Location;
		}

		public override void OnMouseWheel(MouseEventArgs e)
		{
		}
		#endregion イベント処理

		public Bitmap CaptureImage()
		{
			// Reads the front buffer at the control's full client size.
			return Capture.CaptureBufferAsBitmapRGBA(ReadBufferMode.Front, 0, 0, this.RenderingControl.ClientRectangle.Width, this.RenderingControl.ClientRectangle.Height, true);
		}



		public void ResetView()
		{
			cam.position[0] = 0; cam.position[1] = 0; cam.position[2] = InitCameraDist;
			cam.center[0] = 0; cam.center[1] = 0; cam.center[2] = 0;
			cam.up[0] = 0; cam.up[1] = 1; cam.up[2] = 0;

		}




	}
}
