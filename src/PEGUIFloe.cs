using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
	/// <summary>
	/// representation of a floe WITH a gui-panel
	/// </summary>
	public class PEGUIFloe : PEFloe {
		
		/// <summary>
		/// panel
		/// </summary>
		protected PEGUIPanel guiPanel;
		
		/// <summary>
		/// position of the panel in relation to the floe's position/rotation
		/// </summary>
		protected Vector3 guiPanelRelativePosition;
		
		/// <summary>
		/// creates a new instance of PEGUIFloe
		/// </summary>
		/// <param name="game">reference to game object</param>
		/// <param name="floeShape">shape of the floe</param>
		public PEGUIFloe(PEGame game, FloeShape floeShape) : base(game, floeShape)
		{
			// Shapes not listed below leave the panel size at zero and the relative offset at its
			// default of zero, so the panel is created with a 0x0 size.
			Point panelSize = Point.Zero;
			// Each panel size is kept inside the visible top face of its floe shape, and the
			// offset moves the panel's origin from the floe's origin onto that face. The Y offset
			// of 0.5 lifts the panel just above the floe surface.
			switch(floeShape) { // set panel size and relative position for all floe types
				case FloeShape.Big:
					panelSize = new Point(600, 450);
					guiPanelRelativePosition = new Vector3(20f, 0.5f, 25f);
					break;
				case FloeShape.Big_Vertical:
					panelSize = new Point(400, 650);
					guiPanelRelativePosition = new Vector3(20f, 0.5f, 25f);
					break;
				case FloeShape.Big_Vertical_Flipped:
					panelSize = new Point(380, 617);
					guiPanelRelativePosition = new Vector3(19f, 0.5f, 24f);
					break;
				case FloeShape.BiggerMedium:
					panelSize = new Point(480, 384);
					guiPanelRelativePosition = new Vector3(5f, 0.5f, 10f);
					break;
				case FloeShape.Medium:
					panelSize = new Point(400, 320);
					guiPanelRelativePosition = new Vector3(5f, 0.5f, 10f);
					break;
				case FloeShape.Small:
					panelSize = new Point(427, 165);
					guiPanelRelativePosition = new Vector3(22.5f, 0.5f, -7.5f);
					break;
				case FloeShape.Smaller:
					panelSize = new Point(285, 110);
					guiPanelRelativePosition = new Vector3(15f, 0.5f, -5f);
					break;
				case FloeShape.Wide:
					panelSize = new Point(380, 50);
					guiPanelRelativePosition = new Vector3(-5f, 0.5f, 0f);
					break;
				case FloeShape.Button_Usual1:
				case FloeShape.Button_Usual2:
				case FloeShape.Button_Round1:
				case FloeShape.Button_Round2:
					panelSize = new Point(180, 45);
					guiPanelRelativePosition = new Vector3(10f, 0.5f, -5f);
					break;
				case FloeShape.Button_Usual1_Flipped:
					panelSize = new Point(180, 45);
					guiPanelRelativePosition = new Vector3(10f, 0.5f, 0f);
					break;
				case FloeShape.Arrow_Left:
				case FloeShape.Arrow_Right:
				case FloeShape.MiniPlayable:
					panelSize = new Point(40, 45);
					guiPanelRelativePosition = new Vector3(0f, 0.5f, 0f);
					break;
			}
			// The panel is created only after the switch, so it always gets the size chosen for
			// this shape.
			guiPanel = new PEGUIPanel(game, panelSize);
		}
		
		/// <summary>
		/// loads resources
		/// </summary>
		/// <param name="contentManager"></param>
		public override void LoadContent(ContentManager contentManager)
		{
			// The panel loads before the floe itself, so it has its resources by the time the floe
			// base may use them.
			guiPanel.LoadContent(contentManager);
			base.LoadContent(contentManager);
		}
		
		/// <summary>
		/// updates the floe
		/// </summary>
		/// <param name="gameTime">Time passed since the last call to Update.</param>
		public override void Update(GameTime gameTime)
		{
			// The base update runs first so that position and rotation are current before the
			// panel is placed.
			base.Update(gameTime);
			
			// A hidden floe leaves its panel where it last was and does not update it.
			if(!isVisible) return;
			
			// The offset is rotated by the floe's yaw, pitch and roll, so the panel stays on the
			// same spot of the floe as it turns. For example, a yaw of 90 degrees turns an offset
			// of (20, 0.5, 25) into about (25, 0.5, -20).
			guiPanel.Position = this.position + Vector3.Transform(guiPanelRelativePosition, Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z));
			guiPanel.Update(gameTime);
		}
		
		/// <summary>
		/// draws the floe and its panel
		/// </summary>
		/// <param name="viewProjectionMatrix">matrix</param>
		public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			if(!isVisible) return;
			
			// The floe is drawn before its panel, so the panel appears on top of the floe surface.
			base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			guiPanel.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
		}
		
		/// <summary>
		/// blends the object in
		/// </summary>
		public override void BlendIn()
		{
			base.BlendIn();
			guiPanel.BlendIn();
		}
		
		/// <summary>
		/// blends the object out
		/// </summary>
		public override void BlendOut()
		{
			base.BlendOut();
			guiPanel.BlendOut();
		}	
		
		/// <summary>
		/// position of the object
		/// </summary>
		public override Vector3 Position
		{
			// Only X and Z are taken from the new value; the floe keeps its current height, so
			// callers cannot lift or sink a GUI floe through this setter.
			set { base.Position = new Vector3(value.X, base.Position.Y, value.Z); }
			get { return base.Position; }
		}
		
		/// <summary>
		/// rotation of the object
		/// </summary>
		public override Vector3 Rotation
		{
			// The null check is needed because the base constructor may set this property before
			// the panel exists.
			set { base.Rotation = value; if(guiPanel != null) guiPanel.Rotation = value; }
			get { return base.Rotation; }
		}
		
		/// <summary>
		/// scale of the object
		/// </summary>
		public override float Scale
		{
			set { base.Scale = value; if(guiPanel != null) guiPanel.Scale = value; }
			get { return base.Scale; }
		}
		
		/// <summary>
		/// is the object visible/active
		/// </summary>
		public override bool IsVisible
		{
			set { base.IsVisible = value; if(guiPanel != null) guiPanel.IsVisible = value; }
			get { return base.IsVisible; }
		}
		
		/// <summary>
		/// panel-object
		/// </summary>
		public PEGUIPanel GUIPanel
		{
			get { return guiPanel; }
		}
	}
}
