/*
 * A floe whose model is chosen by one character: the character is appended to the character model
 * path before the base floe loads its content.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
	public class PECharacterFloe : PEFloe
	{
		char character;
		
		public PECharacterFloe(PEGame game, char character):
		base(game, FloeShape.Character)
		{
			this.character = character;
		}
		
		public override void LoadContent(ContentManager contentManager)
		{
			this.model = contentManager.Load<Model>("Models/Static/Characters/"+character);
			
			base.LoadContent(contentManager);
		}
	}
}
