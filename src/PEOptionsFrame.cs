/*
 * Shows the options screen, where the player edits general, video and audio settings and then
 * keeps or drops the changes. The constructor builds the floes, buttons, check boxes and one
 * navigation grid per topic. Initialize loads the current settings into working copies and sets
 * each control to match. Each frame, Update moves the grid hover, updates the controls of the
 * chosen topic and applies clicks to the working copies. Accept assigns those copies back to the
 * game settings and applies them, while Back leaves without assigning. Draw renders the floes in
 * 3D, and DrawTextures paints captions, labels and values onto the floe panels.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
    /// <summary>
    /// A PEFrame made of six floes: a content panel plus five button floes. It keeps its own hover
    /// grid for keyboard and gamepad control, so it works without a pointer.
    /// </summary>
    public class PEOptionsFrame: PEFrame
    {
        /// <summary>
        /// The three pages of the screen. The selected one decides which controls get updated,
        /// which grid steers the hover and what DrawTextures paints.
        /// </summary>
        private enum OptionsTopics: int
        {
            General = 0,
            Video,
            Audio
        }

        /// <summary>
        /// Loaded in LoadContent and used for every string DrawTextures writes, so LoadContent must
        /// run before the first DrawTextures call.
        /// </summary>
        private SpriteFont standardFont = null;

        /// <summary>
        /// Set back to General by Initialize and changed only by the three topic buttons in Update.
        /// </summary>
        private OptionsTopics selectedOptionsTopic = OptionsTopics.General;

        /// <summary>
        /// Holds the panel that the topic controls are positioned in and drawn onto. Its visibility
        /// is also what the Visible property reports.
        /// </summary>
        private PEGUIFloe mediumFloe = null;

        /// <summary>
        /// Each button floe carries one button. The button takes the floe panel's size, and its
        /// hover state lights the floe in Update.
        /// </summary>
        private PEGUIFloe generalButtonFloe = null;
        private PEGUIFloe videoButtonFloe = null;
        private PEGUIFloe audioButtonFloe = null;
        private PEGUIFloe backButtonFloe = null;
        private PEGUIFloe acceptButtonFloe = null;

        /// <summary>
        /// The five buttons in the left column and along the bottom. They appear in all three
        /// grids, so they can be reached whatever topic is shown.
        /// </summary>
        private PEButton generalButton = null;
        private PEButton videoButton = null;
        private PEButton audioButton = null;
        private PEButton backButton = null;
        private PEButton acceptButton = null;

        /// <summary>
        /// Check boxes on the General page. The voice chat box writes into the network settings
        /// rather than the general ones.
        /// </summary>
        private PECheckBox walkAnimationCheckBox = null;
        private PECheckBox automaticCleanUpCheckBox = null;
        private PECheckBox voiceChatCheckBox = null;

        /// <summary>
        /// The only control on the Video page.
        /// </summary>
        private PECheckBox bloomingCheckBox = null;

        /// <summary>
        /// Each Prev/Next pair lowers or raises one volume in 0.05 steps within 0 to 1. At either
        /// limit, the arrow that would leave the range is hidden.
        /// </summary>
        private PEButton mainVolumePrevButton = null;
        private PEButton mainVolumeNextButton = null;

        private PEButton musicVolumePrevButton = null;
        private PEButton musicVolumeNextButton = null;

        private PEButton backgroundVolumePrevButton = null;
        private PEButton backgroundVolumeNextButton = null;

        private PEButton effectVolumePrevButton = null;
        private PEButton effectVolumeNextButton = null;

        private PEButton userInterfaceVolumePrevButton = null;
        private PEButton userInterfaceVolumeNextButton = null;

        /// <summary>
        /// Arrow pairs that step an enum setting through its values. A Prev arrow is hidden at the
        /// first value and a Next arrow at the last.
        /// </summary>
        private PEButton standardViewPrevButton = null;
        private PEButton standardViewNextButton = null;

        private PEButton cameraFlightPrevButton = null;
        private PEButton cameraFlightNextButton = null;

        /// <summary>
        /// Display modes the adapter supports for the current back buffer format, sorted by width
        /// and then height. Rebuilt on every Initialize.
        /// </summary>
        private List<DisplayMode> supportedDisplayModes = new List<DisplayMode>();
        /// <summary>
        /// Index into supportedDisplayModes of the mode that matches the current back buffer size.
        /// It stays 0 when no mode matches.
        /// </summary>
        private int supportedDisplayModeIndex = 0;

        /// <summary>
        /// Working copies of the settings, filled from game.settings in Initialize. They are
        /// written back only when Accept is clicked.
        /// </summary>
        private PESettings.General tmpGeneralSettings;
        private PESettings.Video tmpVideoSettings;
        private PESettings.Audio tmpAudioSettings;
        private PESettings.Network tmpNetworkSettings;

        /// <summary>
        /// Points at one of the three topic grids. Update asks it which control is hovered, so it
        /// must always match selectedOptionsTopic.
        /// </summary>
        private PEGridNavigation currentGridNavigation = null;
        private PEGridNavigation gridNavigationGeneral = null;
        private PEGridNavigation gridNavigationVideo = null;
        private PEGridNavigation gridNavigationAudio = null;

        /// <summary>
        /// Builds every control once and places it in panel coordinates. The Initialize step that
        /// fills values from settings is separate and can run again each time the screen is shown.
        /// </summary>
        public PEOptionsFrame(PEGame game):
            base(game)
        {
            #region Floes.
            // All floes start hidden. Visible reports the content floe's flag, so the frame counts
            // as not visible until that floe is shown.
            mediumFloe = new PEGUIFloe(game, PEFloe.FloeShape.BiggerMedium);
            mediumFloe.IsVisible = false;

            generalButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1);
            generalButtonFloe.IsVisible = false;

            videoButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
            videoButtonFloe.IsVisible = false;

            audioButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1);
            audioButtonFloe.IsVisible = false;

            backButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
            backButtonFloe.IsVisible = false;

            acceptButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round1);
            acceptButtonFloe.IsVisible = false;
            #endregion

            #region Buttons.
            // Each caption comes from the resource manager by key. The button then takes the size
            // of its floe panel, so its hit area matches the floe it is drawn on.
            generalButton = new PEButton(game, game.rm.GetString("Options_General"),
                "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            generalButton.Size = generalButtonFloe.GUIPanel.Size;

            videoButton = new PEButton(game, game.rm.GetString("Options_Video"),
                "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            videoButton.Size = videoButtonFloe.GUIPanel.Size;

            audioButton = new PEButton(game, game.rm.GetString("Options_Audio"),
                "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            audioButton.Size = audioButtonFloe.GUIPanel.Size;

            backButton = new PEButton(game, game.rm.GetString("Options_Back"),
                "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            backButton.Size = backButtonFloe.GUIPanel.Size;

            acceptButton = new PEButton(game, game.rm.GetString("Options_Accept"),
                "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            acceptButton.Size = acceptButtonFloe.GUIPanel.Size;

            // Anchor for the topic controls in panel pixels: 35 right of the panel centre and 90
            // above it. Labels go to its left and values between the arrows to its right.
            Point topLeft = new Point(mediumFloe.GUIPanel.Size.X / 2 + 35,
                mediumFloe.GUIPanel.Size.Y / 2 - 90);
            // Starts at -30 so the first pre-increment gives offset 0. Each following row lands 30
            // pixels lower: 0, 30, 60, 90, 120.
            int relativeYIndex = -30;

            standardViewPrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            standardViewPrevButton.SetSize(25, 25);
            // The 25x25 left arrow sits at the anchor column. The matching right arrow goes 155
            // pixels to its right, leaving room for the value text centred between them.
            standardViewPrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            standardViewNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            standardViewNextButton.SetSize(25, 25);
            // With Prev at X and Next at X+155, the pair spans X to X+180. DrawTextures centres
            // the value at X+90, the middle of that span.
            standardViewNextButton.SetPosition(standardViewPrevButton.Position.X + 155, standardViewPrevButton.Position.Y);

            cameraFlightPrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            cameraFlightPrevButton.SetSize(25, 25);
            cameraFlightPrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            cameraFlightNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            cameraFlightNextButton.SetSize(25, 25);
            cameraFlightNextButton.SetPosition(cameraFlightPrevButton.Position.X + 155, cameraFlightPrevButton.Position.Y);
            #endregion

            #region CheckBoxes.
            // The check boxes continue the same 30-pixel rows below the two arrow rows, giving
            // offsets 60, 90 and 120 on the General page.
            walkAnimationCheckBox = new PECheckBox(game, null);
            walkAnimationCheckBox.SetSize(25, 25);
            walkAnimationCheckBox.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            automaticCleanUpCheckBox = new PECheckBox(game, null);
            automaticCleanUpCheckBox.SetSize(25, 25);
            automaticCleanUpCheckBox.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            voiceChatCheckBox = new PECheckBox(game, null);
            voiceChatCheckBox.SetSize(25, 25);
            voiceChatCheckBox.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            // The Video page starts its rows again from the top, so the blooming box shares row
            // offset 0 with the standard view arrows, which are never shown at the same time.
            relativeYIndex = -30;
            bloomingCheckBox = new PECheckBox(game, null);
            bloomingCheckBox.SetSize(25, 25);
            bloomingCheckBox.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            #endregion

            #region Audio.
            // The Audio page also restarts at offset 0. Its arrows are only 85 pixels apart
            // because the value is a short percentage centred at X+55, the middle of the 0 to 110
            // span.
            relativeYIndex = -30;

            mainVolumePrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            mainVolumePrevButton.SetSize(25, 25);
            mainVolumePrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            mainVolumeNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            mainVolumeNextButton.SetSize(25, 25);
            mainVolumeNextButton.SetPosition(mainVolumePrevButton.Position.X + 85, mainVolumePrevButton.Position.Y);

            musicVolumePrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            musicVolumePrevButton.SetSize(25, 25);
            musicVolumePrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            musicVolumeNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            musicVolumeNextButton.SetSize(25, 25);
            musicVolumeNextButton.SetPosition(musicVolumePrevButton.Position.X + 85, musicVolumePrevButton.Position.Y);

            backgroundVolumePrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            backgroundVolumePrevButton.SetSize(25, 25);
            backgroundVolumePrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            backgroundVolumeNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            backgroundVolumeNextButton.SetSize(25, 25);
            backgroundVolumeNextButton.SetPosition(backgroundVolumePrevButton.Position.X + 85, backgroundVolumePrevButton.Position.Y);

            effectVolumePrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            effectVolumePrevButton.SetSize(25, 25);
            effectVolumePrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            effectVolumeNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            effectVolumeNextButton.SetSize(25, 25);
            effectVolumeNextButton.SetPosition(effectVolumePrevButton.Position.X + 85, effectVolumePrevButton.Position.Y);

            userInterfaceVolumePrevButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Left_Normal",
                "Textures/GUI/Arrow-Left_Hovered",
                "Textures/GUI/Arrow-Left_Pressed");
            userInterfaceVolumePrevButton.SetSize(25, 25);
            userInterfaceVolumePrevButton.SetPosition(topLeft.X, topLeft.Y + (relativeYIndex += 30));

            userInterfaceVolumeNextButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                "Textures/GUI/Arrow-Right_Normal",
                "Textures/GUI/Arrow-Right_Hovered",
                "Textures/GUI/Arrow-Right_Pressed");
            userInterfaceVolumeNextButton.SetSize(25, 25);
            userInterfaceVolumeNextButton.SetPosition(userInterfaceVolumePrevButton.Position.X + 85, userInterfaceVolumePrevButton.Position.Y);
            #endregion

            #region Grid navigation.
            // Grid cells are addressed as (column, row): column 0 holds the topic buttons, column
            // 1 the Prev arrows and check boxes, column 2 the Next arrows.
            uint gridRow = 0;

            // General layout: arrow pairs in rows 0 and 1, check boxes in rows 2 to 4, Accept at
            // (1,5). Back, Audio, Video and General then count upward in column 0 from row 5 to
            // row 2.
            gridNavigationGeneral = new PEGridNavigation(game, 3, 7);
            gridNavigationGeneral.SetControllable(1, gridRow, standardViewPrevButton, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(2, gridRow++, standardViewNextButton, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(1, gridRow, cameraFlightPrevButton, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(2, gridRow++, cameraFlightNextButton, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(1, gridRow++, walkAnimationCheckBox, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(1, gridRow++, automaticCleanUpCheckBox, mediumFloe.GUIPanel);
            gridNavigationGeneral.SetControllable(1, gridRow++, voiceChatCheckBox, mediumFloe.GUIPanel);
            // gridRow is 5 here. Accept and Back share that row, and each post-decrement moves the
            // next topic button one row up.
            gridNavigationGeneral.SetControllable(1, gridRow, acceptButton, acceptButtonFloe);
            gridNavigationGeneral.SetControllable(0, gridRow--, backButton, backButtonFloe);
            gridNavigationGeneral.SetControllable(0, gridRow--, audioButton, audioButtonFloe);
            gridNavigationGeneral.SetControllable(0, gridRow--, videoButton, videoButtonFloe);
            gridNavigationGeneral.SetControllable(0, gridRow--, generalButton, generalButtonFloe);

            // Video layout: blooming at (1,2), Accept at (1,3). Back, Audio, Video and General
            // count up from (0,3) to (0,0), so the topic buttons sit at different rows than in the
            // other two grids.
            gridNavigationVideo = new PEGridNavigation(game, 3, 9);
            gridRow = 2;
            gridNavigationVideo.SetControllable(1, gridRow++, bloomingCheckBox, mediumFloe.GUIPanel);
            gridNavigationVideo.SetControllable(1, gridRow, acceptButton, acceptButtonFloe);
            gridNavigationVideo.SetControllable(0, gridRow--, backButton, backButtonFloe);
            gridNavigationVideo.SetControllable(0, gridRow--, audioButton, audioButtonFloe);
            gridNavigationVideo.SetControllable(0, gridRow--, videoButton, videoButtonFloe);
            gridNavigationVideo.SetControllable(0, gridRow--, generalButton, generalButtonFloe);

            // The Video block's last post-decrement takes the unsigned gridRow below zero, so it
            // is reassigned before the Audio rows are counted.
            gridRow = 0;
            // Audio layout: five volume rows 0 to 4 with Prev in column 1 and Next in column 2.
            // Accept is at (1,5), and the topic buttons run from Back at (0,5) up to General at
            // (0,2).
            gridNavigationAudio = new PEGridNavigation(game, 3, 6);
            gridNavigationAudio.SetControllable(1, gridRow, mainVolumePrevButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(2, gridRow++, mainVolumeNextButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(1, gridRow, musicVolumePrevButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(2, gridRow++, musicVolumeNextButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(1, gridRow, backgroundVolumePrevButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(2, gridRow++, backgroundVolumeNextButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(1, gridRow, effectVolumePrevButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(2, gridRow++, effectVolumeNextButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(1, gridRow, userInterfaceVolumePrevButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(2, gridRow++, userInterfaceVolumeNextButton, mediumFloe.GUIPanel);
            gridNavigationAudio.SetControllable(1, gridRow, acceptButton, acceptButtonFloe);
            gridNavigationAudio.SetControllable(0, gridRow--, backButton, backButtonFloe);
            gridNavigationAudio.SetControllable(0, gridRow--, audioButton, audioButtonFloe);
            gridNavigationAudio.SetControllable(0, gridRow--, videoButton, videoButtonFloe);
            gridNavigationAudio.SetControllable(0, gridRow--, generalButton, generalButtonFloe);

            // The first frame starts on the General page with the hover on the General button.
            // GetPosition is used because that button's cell depends on the grid.
            currentGridNavigation = gridNavigationGeneral;
            currentGridNavigation.HoveredPosition = currentGridNavigation.GetPosition(generalButton);
            #endregion

            // Runs the overridden setter with the base position so the floes are placed around it.
            // They do not exist yet when the base constructor runs.
            Position = Position;
        }

        /// <summary>
        /// Setting the frame position moves every floe by a fixed offset from it. Changing position
        /// directly skips this and leaves the floes where they were.
        /// </summary>
        public override Vector3 Position
        {
            set
            {
                position = value;

                // The content floe sits 130 to the right. The topic floes stack at Z -150, -50 and
                // 50 on the left, and Back and Accept sit 300 forward, 200 either side of centre.
                this.mediumFloe.Position = position +
                    new Vector3(130, 0, 0);

                this.generalButtonFloe.Position = position +
                    new Vector3(-240.0f, 0.0f, -150.0f);

                this.videoButtonFloe.Position = position +
                    new Vector3(-265.0f, 0.0f, -50.0f);

                this.audioButtonFloe.Position = position +
                    new Vector3(-240.0f, 0.0f, 50.0f);

                this.backButtonFloe.Position = position +
                    new Vector3(-200.0f, 0.0f, 300.0f);

                this.acceptButtonFloe.Position = position +
                    new Vector3(200.0f, 0.0f, 300.0f);
            }
            get
            {
                return this.position;
            }
        }

        /// <summary>
        /// The frame counts as visible while the content floe is visible. The button floes are not
        /// consulted.
        /// </summary>
        public override bool Visible
        {
            get
            {
                return mediumFloe.IsVisible;
            }
        }

        /// <summary>
        /// Loads the base content, the font, the six floes and then every control. A control added
        /// in the constructor needs its own LoadContent call here or it will have nothing to draw.
        /// </summary>
        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);

            // Same font asset the buttons are given by name, used by DrawTextures for all
            // captions, labels and values.
            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");

            mediumFloe.LoadContent(contentManager);
            generalButtonFloe.LoadContent(contentManager);
            videoButtonFloe.LoadContent(contentManager);
            audioButtonFloe.LoadContent(contentManager);
            backButtonFloe.LoadContent(contentManager);
            acceptButtonFloe.LoadContent(contentManager);

            generalButton.LoadContent(contentManager);
            videoButton.LoadContent(contentManager);
            audioButton.LoadContent(contentManager);
            backButton.LoadContent(contentManager);
            acceptButton.LoadContent(contentManager);

            walkAnimationCheckBox.LoadContent(contentManager);
            automaticCleanUpCheckBox.LoadContent(contentManager);
            voiceChatCheckBox.LoadContent(contentManager);
            bloomingCheckBox.LoadContent(contentManager);

            standardViewPrevButton.LoadContent(contentManager);
            standardViewNextButton.LoadContent(contentManager);
            cameraFlightPrevButton.LoadContent(contentManager);
            cameraFlightNextButton.LoadContent(contentManager);
            
            mainVolumePrevButton.LoadContent(contentManager);
            mainVolumeNextButton.LoadContent(contentManager);
            musicVolumePrevButton.LoadContent(contentManager);
            musicVolumeNextButton.LoadContent(contentManager);
            backgroundVolumePrevButton.LoadContent(contentManager);
            backgroundVolumeNextButton.LoadContent(contentManager);
            effectVolumePrevButton.LoadContent(contentManager);
            effectVolumeNextButton.LoadContent(contentManager);
            userInterfaceVolumePrevButton.LoadContent(contentManager);
            userInterfaceVolumeNextButton.LoadContent(contentManager);
        }

        /// <summary>
        /// Prepares the screen for a new visit: back to General, working copies refreshed from the
        /// game settings, resolution list rebuilt and controls matched to the values.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            #region Reset.
            // Topic and grid are reset together so the hovered controllable comes from the General
            // grid. The grid's HoveredPosition is left as it was.
            selectedOptionsTopic = OptionsTopics.General;
            currentGridNavigation = gridNavigationGeneral;

            // The General, Video and Audio pages and the voice chat box edit these fields. Nothing
            // reaches game.settings until Accept assigns them back.
            tmpGeneralSettings = game.settings.general;
            tmpVideoSettings = game.settings.video;
            tmpAudioSettings = game.settings.audio;
            tmpNetworkSettings = game.settings.network;
            #endregion

            #region Resolution.
            // The list is cleared first so repeated visits do not add the modes again.
            supportedDisplayModes.Clear();
            supportedDisplayModeIndex = 0;
            // Only modes in the current display format are collected, so the list holds sizes the
            // adapter offers for that format.
            foreach (DisplayMode mode in game.GraphicsDevice.Adapter.SupportedDisplayModes[game.GraphicsDevice.DisplayMode.Format])
            {
                supportedDisplayModes.Add(mode);
            }
            // Sorting by width and then height puts smaller sizes first, so neighbouring indices
            // are the next smaller and next larger resolutions.
            supportedDisplayModes.Sort(CompareDisplayModes);

            // The first mode whose size equals the back buffer wins. For example, with a 1280x720
            // buffer and sorted modes 800x600, 1024x768, 1280x720, the index becomes 2.
            for (int i = 0; i < supportedDisplayModes.Count; i++)
            {
                if (supportedDisplayModes[i].Width == game.GraphicsDevice.PresentationParameters.BackBufferWidth
                    && supportedDisplayModes[i].Height == game.GraphicsDevice.PresentationParameters.BackBufferHeight)
                {
                    supportedDisplayModeIndex = i;
                    break;
                }
            }
            #endregion

            // Check boxes show the working values, and Update copies a box back into its field
            // only after a click.
            walkAnimationCheckBox.boxChecked = tmpGeneralSettings.walkAnimation;
            automaticCleanUpCheckBox.boxChecked = tmpGeneralSettings.automaticCleanUp;
            voiceChatCheckBox.boxChecked = tmpNetworkSettings.voiceChat;

            bloomingCheckBox.boxChecked = tmpVideoSettings.blooming;

            // Enum settings are compared as ints against the value count minus one, which assumes
            // the values run 0..n-1. With three values, 0 hides Prev and 2 hides Next.
            standardViewPrevButton.IsVisible = (int) tmpGeneralSettings.standardView > 0;
            standardViewNextButton.IsVisible = (int) tmpGeneralSettings.standardView < PEGame.GetEnumValues(typeof(PESettings.General.StandardView)).Length - 1;
            cameraFlightPrevButton.IsVisible = (int) tmpGeneralSettings.cameraFlight > 0;
            cameraFlightNextButton.IsVisible = (int) tmpGeneralSettings.cameraFlight < PEGame.GetEnumValues(typeof(PESettings.General.CameraFlight)).Length - 1;

            // Volumes run from 0 to 1. At 0 only Next is visible, at 1 only Prev, and in between
            // both.
            mainVolumePrevButton.IsVisible = tmpAudioSettings.mainVolume > 0;
            mainVolumeNextButton.IsVisible = tmpAudioSettings.mainVolume < 1.0f;
            musicVolumePrevButton.IsVisible = tmpAudioSettings.musicVolume > 0;
            musicVolumeNextButton.IsVisible = tmpAudioSettings.musicVolume < 1.0f;
            backgroundVolumePrevButton.IsVisible = tmpAudioSettings.backgroundVolume > 0;
            backgroundVolumeNextButton.IsVisible = tmpAudioSettings.backgroundVolume < 1.0f;
            effectVolumePrevButton.IsVisible = tmpAudioSettings.effectVolume > 0;
            effectVolumeNextButton.IsVisible = tmpAudioSettings.effectVolume < 1.0f;
            userInterfaceVolumePrevButton.IsVisible = tmpAudioSettings.userInterfaceVolume > 0;
            userInterfaceVolumeNextButton.IsVisible = tmpAudioSettings.userInterfaceVolume < 1.0f;
        }

        /// <summary>
        /// Sort comparer: width decides first, and height only breaks ties. For example, 1024x768
        /// comes before 1280x720, and 1280x720 before 1280x1024.
        /// </summary>
        private static int CompareDisplayModes(DisplayMode x, DisplayMode y)
        {
            // Modes of equal width and height return 0 whatever their other fields. List.Sort is
            // not stable, so such modes may end up in any order.
            if (x.Width < y.Width)
                return -1;
            else
                if (x.Width > y.Width)
                    return 1;
                else
                    if (x.Height < y.Height)
                        return -1;
                    else
                        if (x.Height > y.Height)
                            return 1;
                        else
                            return 0;
        }

        /// <summary>
        /// Per frame: steer the hover, update floes and the always-present buttons, light the
        /// floes, update the current page's controls, then act on every press-and-release in a
        /// fixed order.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // The grid is updated before any control so that HoveredControllable already reflects
            // this frame's navigation input when each control is asked whether it is hovered.
            currentGridNavigation.Update(gameTime);

            #region Update.
            mediumFloe.Update(gameTime);

            generalButtonFloe.Update(gameTime);
            videoButtonFloe.Update(gameTime);
            audioButtonFloe.Update(gameTime);
            backButtonFloe.Update(gameTime);
            acceptButtonFloe.Update(gameTime);

            // A button counts as hovered only when the grid points at it. The select state of the
            // UI input is passed as the press, so keyboard and gamepad drive it like a click.
            generalButton.Update(gameTime, currentGridNavigation.HoveredControllable == generalButton,
                game.guiManager.CurrentUIButtonStates.select);
            // Hover lights the floe. The selected topic's green light below is only applied when
            // this left it Off, so hover takes precedence.
            generalButtonFloe.Highlight = generalButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;

            videoButton.Update(gameTime, currentGridNavigation.HoveredControllable == videoButton,
                game.guiManager.CurrentUIButtonStates.select);
            videoButtonFloe.Highlight = videoButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;

            audioButton.Update(gameTime, currentGridNavigation.HoveredControllable == audioButton,
                game.guiManager.CurrentUIButtonStates.select);
            audioButtonFloe.Highlight = audioButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;

            // Back also reacts to cancel. While cancel is held, or on the frame after it, the
            // button counts as hovered, and a held select or cancel counts as pressed. A cancel
            // press and release then looks like a full click on a hovered button.
            backButton.Update(gameTime, currentGridNavigation.HoveredControllable == backButton
                    || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed
                    || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed,
                game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed
                    || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed
                    ? ButtonState.Pressed : ButtonState.Released);
            backButtonFloe.Highlight = backButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;

            acceptButton.Update(gameTime, currentGridNavigation.HoveredControllable == acceptButton,
                game.guiManager.CurrentUIButtonStates.select);
            acceptButtonFloe.Highlight = acceptButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;

            // Marks the page in view: its topic floe glows green unless it is already lit by
            // hover.
            switch (selectedOptionsTopic)
            {
                case OptionsTopics.General:
                    if (generalButtonFloe.Highlight == PEModel.HighlightType.Off)
                        generalButtonFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                    break;
                case OptionsTopics.Video:
                    if (videoButtonFloe.Highlight == PEModel.HighlightType.Off)
                        videoButtonFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                    break;
                case OptionsTopics.Audio:
                    if (audioButtonFloe.Highlight == PEModel.HighlightType.Off)
                        audioButtonFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                    break;
            }
            #endregion

            // Only the controls of the page in view get updated, so arrows and boxes of hidden
            // pages do not take hover or presses.
            switch (selectedOptionsTopic)
            {
                case OptionsTopics.General:

                    walkAnimationCheckBox.Update(gameTime, currentGridNavigation.HoveredControllable == walkAnimationCheckBox,
                        game.guiManager.CurrentUIButtonStates.select);
                    automaticCleanUpCheckBox.Update(gameTime, currentGridNavigation.HoveredControllable == automaticCleanUpCheckBox,
                        game.guiManager.CurrentUIButtonStates.select);
                    voiceChatCheckBox.Update(gameTime, currentGridNavigation.HoveredControllable == voiceChatCheckBox,
                        game.guiManager.CurrentUIButtonStates.select);

                    standardViewPrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == standardViewPrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    standardViewNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == standardViewNextButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    cameraFlightPrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == cameraFlightPrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    cameraFlightNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == cameraFlightNextButton,
                        game.guiManager.CurrentUIButtonStates.select);

                    break;
                case OptionsTopics.Video:
                    bloomingCheckBox.Update(gameTime, currentGridNavigation.HoveredControllable == bloomingCheckBox,
                        game.guiManager.CurrentUIButtonStates.select);
                    break;
                case OptionsTopics.Audio:

                    mainVolumePrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == mainVolumePrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    mainVolumeNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == mainVolumeNextButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    musicVolumePrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == musicVolumePrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    musicVolumeNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == musicVolumeNextButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    backgroundVolumePrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == backgroundVolumePrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    backgroundVolumeNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == backgroundVolumeNextButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    effectVolumePrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == effectVolumePrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    effectVolumeNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == effectVolumeNextButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    userInterfaceVolumePrevButton.Update(gameTime, currentGridNavigation.HoveredControllable == userInterfaceVolumePrevButton,
                        game.guiManager.CurrentUIButtonStates.select);
                    userInterfaceVolumeNextButton.Update(gameTime, currentGridNavigation.HoveredControllable == userInterfaceVolumeNextButton,
                        game.guiManager.CurrentUIButtonStates.select);

                    break;
            }
            
            // Switching pages plays the click sound, changes the topic and swaps in that topic's
            // grid. All three happen together so the hover, updates and drawing refer to the same
            // page.
            if (generalButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                selectedOptionsTopic = OptionsTopics.General;
                currentGridNavigation = gridNavigationGeneral;
                // The hover is placed on the clicked topic button inside the new grid. Its row
                // differs between grids: General is at row 2 in the General grid but row 0 in the
                // Video grid.
                currentGridNavigation.HoveredPosition = currentGridNavigation.GetPosition(generalButton);
            }
            if (videoButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                selectedOptionsTopic = OptionsTopics.Video;
                currentGridNavigation = gridNavigationVideo;
                currentGridNavigation.HoveredPosition = currentGridNavigation.GetPosition(videoButton);
            }
            if (audioButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                selectedOptionsTopic = OptionsTopics.Audio;
                currentGridNavigation = gridNavigationAudio;
                currentGridNavigation.HoveredPosition = currentGridNavigation.GetPosition(audioButton);
            }

            // Returns to the main menu without assigning the working copies to game.settings. The
            // next Initialize reloads them from the game settings.
            if (backButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
            }

            // The working copies become the game settings, and Apply runs before the frame
            // changes. Anything that reads settings after the switch sees the new values.
            if (acceptButton.IsPressedAndReleased)
            {
                game.settings.general = tmpGeneralSettings;
                game.settings.video = tmpVideoSettings;
                game.settings.audio = tmpAudioSettings;
                game.settings.network = tmpNetworkSettings;
                game.settings.Apply();

                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
            }

            #region General.
            // Steps the standard view one value down. The guard keeps it from going below the
            // first enum value if the click arrives while already at 0.
            if (standardViewPrevButton.IsPressedAndReleased)
            {
                if ((int) tmpGeneralSettings.standardView > 0)
                    tmpGeneralSettings.standardView--;

                // At the first value the Prev arrow is hidden. The hover then moves one column
                // right, from the hidden Prev in column 1 to the Next arrow of the same row in
                // column 2, so it does not stay on an invisible control.
                if ((int) tmpGeneralSettings.standardView <= 0)
                {
                    standardViewPrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }
                
                // Any step down leaves room above, so Next is shown again unless the enum has only
                // one value.
                if ((int) tmpGeneralSettings.standardView < PEGame.GetEnumValues(typeof(PESettings.General.StandardView)).Length - 1)
                    standardViewNextButton.IsVisible = true;
            }
            // Mirror of the Prev handler: step up, hide Next at the last value and move the hover
            // one column left onto Prev, then show Prev once the value is above 0.
            if (standardViewNextButton.IsPressedAndReleased)
            {
                if ((int) tmpGeneralSettings.standardView < PEGame.GetEnumValues(typeof(PESettings.General.StandardView)).Length - 1)
                    tmpGeneralSettings.standardView++;

                if ((int) tmpGeneralSettings.standardView >= PEGame.GetEnumValues(typeof(PESettings.General.StandardView)).Length - 1)
                {
                    standardViewNextButton.IsVisible = false;
                    // Moving from column 2 to column 1 lands on the Prev arrow of the same row,
                    // which is visible because the value is above 0.
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if ((int) tmpGeneralSettings.standardView > 0)
                    standardViewPrevButton.IsVisible = true;
            }

            // Same stepping and hiding rules as the standard view, applied to the camera flight
            // setting and its own arrow pair in row 1 of the General grid.
            if (cameraFlightPrevButton.IsPressedAndReleased)
            {
                if ((int) tmpGeneralSettings.cameraFlight > 0)
                    tmpGeneralSettings.cameraFlight--;

                if ((int) tmpGeneralSettings.cameraFlight <= 0)
                {
                    cameraFlightPrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if ((int) tmpGeneralSettings.cameraFlight < PEGame.GetEnumValues(typeof(PESettings.General.CameraFlight)).Length - 1)
                    cameraFlightNextButton.IsVisible = true;
            }
            // Step up to the last camera flight value, hide Next there and move the hover left to
            // Prev, then show Prev when above the first value.
            if (cameraFlightNextButton.IsPressedAndReleased)
            {
                if ((int) tmpGeneralSettings.cameraFlight < PEGame.GetEnumValues(typeof(PESettings.General.CameraFlight)).Length - 1)
                    tmpGeneralSettings.cameraFlight++;

                if ((int) tmpGeneralSettings.cameraFlight >= PEGame.GetEnumValues(typeof(PESettings.General.CameraFlight)).Length - 1)
                {
                    cameraFlightNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if ((int) tmpGeneralSettings.cameraFlight > 0)
                    cameraFlightPrevButton.IsVisible = true;
            }

            // The box's own checked state, read after the click, becomes the working value. The
            // box's state and the setting therefore match after each click.
            if (walkAnimationCheckBox.IsPressedAndReleased)
                tmpGeneralSettings.walkAnimation = walkAnimationCheckBox.boxChecked;

            if (automaticCleanUpCheckBox.IsPressedAndReleased)
                tmpGeneralSettings.automaticCleanUp = automaticCleanUpCheckBox.boxChecked;

            // The voice chat box sits on the General page but writes into the network settings,
            // which Accept also assigns back.
            if (voiceChatCheckBox.IsPressedAndReleased)
                tmpNetworkSettings.voiceChat = voiceChatCheckBox.boxChecked;
            #endregion

            #region Video.
            // The Video page's only setting follows the blooming box after each click.
            if (bloomingCheckBox.IsPressedAndReleased)
                tmpVideoSettings.blooming = bloomingCheckBox.boxChecked;
            #endregion

            #region Audio.
            // Lowers the main volume by 0.05 while above 0. For example, 0.10 goes to 0.05 and
            // then to 0, where the arrow hides.
            if (mainVolumePrevButton.IsPressedAndReleased)
            {
                // Values are not clamped. The result is whatever the float subtraction gives, and
                // the test below treats anything at or under 0 as the bottom.
                if (tmpAudioSettings.mainVolume > 0)
                    tmpAudioSettings.mainVolume -= 0.05f;

                // At the bottom, Prev is hidden and the hover moves right onto Next in the same
                // row, as with the enum arrows.
                if (tmpAudioSettings.mainVolume <= 0)
                {
                    mainVolumePrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.mainVolume < 1.0f)
                    mainVolumeNextButton.IsVisible = true;
            }
            // Raises the main volume by 0.05 while below 1. For example, 0.95 goes to 1.0, where
            // Next hides and the hover moves left onto Prev.
            if (mainVolumeNextButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.mainVolume < 1.0f)
                    tmpAudioSettings.mainVolume += 0.05f;

                // Anything at or above 1 counts as the top, so a value just past 1 also hides the
                // Next arrow.
                if (tmpAudioSettings.mainVolume >= 1.0f)
                {
                    mainVolumeNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.mainVolume > 0)
                    mainVolumePrevButton.IsVisible = true;
            }

            // Music volume uses the same 0.05 steps, 0 to 1 bounds, arrow hiding and column shift
            // of the hover as the main volume.
            if (musicVolumePrevButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.musicVolume > 0)
                    tmpAudioSettings.musicVolume -= 0.05f;

                if (tmpAudioSettings.musicVolume <= 0)
                {
                    musicVolumePrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.musicVolume < 1.0f)
                    musicVolumeNextButton.IsVisible = true;
            }
            if (musicVolumeNextButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.musicVolume < 1.0f)
                    tmpAudioSettings.musicVolume += 0.05f;

                if (tmpAudioSettings.musicVolume >= 1.0f)
                {
                    musicVolumeNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.musicVolume > 0)
                    musicVolumePrevButton.IsVisible = true;
            }

            // Background volume follows the same stepping and hiding rules as the main volume,
            // with its own arrow pair in row 2 of the Audio grid.
            if (backgroundVolumePrevButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.backgroundVolume > 0)
                    tmpAudioSettings.backgroundVolume -= 0.05f;

                if (tmpAudioSettings.backgroundVolume <= 0)
                {
                    backgroundVolumePrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.backgroundVolume < 1.0f)
                    backgroundVolumeNextButton.IsVisible = true;
            }
            if (backgroundVolumeNextButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.backgroundVolume < 1.0f)
                    tmpAudioSettings.backgroundVolume += 0.05f;

                if (tmpAudioSettings.backgroundVolume >= 1.0f)
                {
                    backgroundVolumeNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.backgroundVolume > 0)
                    backgroundVolumePrevButton.IsVisible = true;
            }

            // Effect volume follows the same stepping and hiding rules, using the arrow pair in
            // row 3 of the Audio grid.
            if (effectVolumePrevButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.effectVolume > 0)
                    tmpAudioSettings.effectVolume -= 0.05f;

                if (tmpAudioSettings.effectVolume <= 0)
                {
                    effectVolumePrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.effectVolume < 1.0f)
                    effectVolumeNextButton.IsVisible = true;
            }
            if (effectVolumeNextButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.effectVolume < 1.0f)
                    tmpAudioSettings.effectVolume += 0.05f;

                if (tmpAudioSettings.effectVolume >= 1.0f)
                {
                    effectVolumeNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.effectVolume > 0)
                    effectVolumePrevButton.IsVisible = true;
            }
            
            // User interface volume follows the same stepping and hiding rules, using the arrow
            // pair in row 4 of the Audio grid.
            if (userInterfaceVolumePrevButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.userInterfaceVolume > 0)
                    tmpAudioSettings.userInterfaceVolume -= 0.05f;

                if (tmpAudioSettings.userInterfaceVolume <= 0)
                {
                    userInterfaceVolumePrevButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X + 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.userInterfaceVolume < 1.0f)
                    userInterfaceVolumeNextButton.IsVisible = true;
            }
            if (userInterfaceVolumeNextButton.IsPressedAndReleased)
            {
                if (tmpAudioSettings.userInterfaceVolume < 1.0f)
                    tmpAudioSettings.userInterfaceVolume += 0.05f;

                if (tmpAudioSettings.userInterfaceVolume >= 1.0f)
                {
                    userInterfaceVolumeNextButton.IsVisible = false;
                    currentGridNavigation.HoveredPosition = new Point(currentGridNavigation.HoveredPosition.X - 1, currentGridNavigation.HoveredPosition.Y);
                }

                if (tmpAudioSettings.userInterfaceVolume > 0)
                    userInterfaceVolumePrevButton.IsVisible = true;
            }
            #endregion
        }

        /// <summary>
        /// Renders the content floe and the five button floes in the given render pass. The text
        /// and controls on their panels are painted separately by DrawTextures.
        /// </summary>
        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix,
            ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            #region Content.
            mediumFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            generalButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            videoButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            audioButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            backButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            acceptButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            #endregion
        }

        /// <summary>
        /// Paints the current page onto the content panel, then draws each button onto its own floe
        /// panel. Positions are in panel pixels and are multiplied by the resolution factor at each
        /// draw.
        /// </summary>
        public override void DrawTextures()
        {
            #region Content.
            string tmpString;

            // Page captions are centred horizontally on the panel, 160 pixels above its middle.
            Point captionPosition = new Point(mediumFloe.GUIPanel.Size.X / 2,
                mediumFloe.GUIPanel.Size.Y / 2 - 160);

            // Gap in pixels between the right end of a label and the control it names.
            int labelDistance = 20;

            Vector2 resolutionFactor = Vector2.Zero;
            // A zero factor means the panel cannot be drawn into now. The method then returns
            // before any drawing, and EndDrawTexture is not called.
            if ((resolutionFactor = mediumFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero)
                return;

            switch (selectedOptionsTopic)
            {
                case OptionsTopics.General:
                    tmpString = game.rm.GetString("Options_General");
                    // Caption at scale 0.55. Subtracting half the scaled width from the centre X
                    // centres it: a 200-pixel-wide string starts 55 pixels left of centre.
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(captionPosition.X - standardFont.MeasureString(tmpString).X * 0.55f / 2, captionPosition.Y) * resolutionFactor,
                        PEGame.FontColor_Caption, 0, Vector2.Zero, resolutionFactor * 0.55f, SpriteEffects.None, 0);

                    tmpString = game.rm.GetString("Options_General_StandardView");
                    // Labels are right-aligned. The scaled text width is subtracted so each one
                    // ends 20 pixels left of its control, and the Y shift of 5 lines the text up
                    // with the 25-pixel control.
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(standardViewPrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        standardViewPrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    standardViewPrevButton.Draw(resolutionFactor);
                    // The value text is looked up by the key prefix plus the enum value's name, so
                    // each enum value needs a matching resource string.
                    tmpString = game.rm.GetString("Options_General_StandardView_" + tmpGeneralSettings.standardView);
                    // Centred at Prev.X + 90, the middle of the 180-pixel span from the left edge
                    // of Prev to the right edge of Next.
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(standardViewPrevButton.Position.X + 90 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        standardViewPrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    standardViewNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_General_CameraFlight");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(cameraFlightPrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        cameraFlightPrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    cameraFlightPrevButton.Draw(resolutionFactor);
                    tmpString = game.rm.GetString("Options_General_CameraFlight_" + tmpGeneralSettings.cameraFlight);
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(cameraFlightPrevButton.Position.X + 90 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        cameraFlightPrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    cameraFlightNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_General_WalkAnimation");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(walkAnimationCheckBox.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        walkAnimationCheckBox.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    walkAnimationCheckBox.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_General_AutomaticCleanUp");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(automaticCleanUpCheckBox.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        automaticCleanUpCheckBox.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    automaticCleanUpCheckBox.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_Network_VoiceChat");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(voiceChatCheckBox.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        voiceChatCheckBox.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    voiceChatCheckBox.Draw(resolutionFactor);
                    break;
                case OptionsTopics.Video:
                    tmpString = game.rm.GetString("Options_Video");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(captionPosition.X - standardFont.MeasureString(tmpString).X * 0.55f / 2, captionPosition.Y) * resolutionFactor,
                        PEGame.FontColor_Caption, 0, Vector2.Zero, resolutionFactor * 0.55f, SpriteEffects.None, 0);

                    tmpString = game.rm.GetString("Options_Video_Blooming");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(bloomingCheckBox.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        bloomingCheckBox.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    bloomingCheckBox.Draw(resolutionFactor);
                    break;
                case OptionsTopics.Audio:
                    tmpString = game.rm.GetString("Options_Audio");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(captionPosition.X - standardFont.MeasureString(tmpString).X * 0.55f / 2, captionPosition.Y) * resolutionFactor,
                        PEGame.FontColor_Caption, 0, Vector2.Zero, resolutionFactor * 0.55f, SpriteEffects.None, 0);

                    tmpString = game.rm.GetString("Options_Audio_Main");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(mainVolumePrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        mainVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    mainVolumePrevButton.Draw(resolutionFactor);
                    // Adding 0.001 before truncating keeps a stored value just under a step, such
                    // as 0.3499999, from showing as 34%: 0.3509999 × 100 truncates to 35.
                    tmpString = string.Format("{0:d}%", (int) ((tmpAudioSettings.mainVolume + 0.001f) * 100.0f));
                    // Percentages are centred at Prev.X + 55, the middle of the 110-pixel span
                    // covered by the closer-set audio arrows.
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(mainVolumePrevButton.Position.X + 55 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        mainVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    mainVolumeNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_Audio_Music");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(musicVolumePrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        musicVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    musicVolumePrevButton.Draw(resolutionFactor);
                    tmpString = string.Format("{0:d}%", (int) ((tmpAudioSettings.musicVolume + 0.001f) * 100.0f));
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(musicVolumePrevButton.Position.X + 55 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        musicVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    musicVolumeNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_Audio_Background");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(backgroundVolumePrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        backgroundVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    backgroundVolumePrevButton.Draw(resolutionFactor);
                    tmpString = string.Format("{0:d}%", (int) ((tmpAudioSettings.backgroundVolume + 0.001f) * 100.0f));
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(backgroundVolumePrevButton.Position.X + 55 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        backgroundVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    backgroundVolumeNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_Audio_Effect");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(effectVolumePrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        effectVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    effectVolumePrevButton.Draw(resolutionFactor);
                    tmpString = string.Format("{0:d}%", (int) ((tmpAudioSettings.effectVolume + 0.001f) * 100.0f));
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(effectVolumePrevButton.Position.X + 55 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        effectVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    effectVolumeNextButton.Draw(resolutionFactor);

                    tmpString = game.rm.GetString("Options_Audio_UserInterface");
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(userInterfaceVolumePrevButton.Position.X - labelDistance - standardFont.MeasureString(tmpString).X * 0.35f,
                        userInterfaceVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    userInterfaceVolumePrevButton.Draw(resolutionFactor);
                    tmpString = string.Format("{0:d}%", (int) ((tmpAudioSettings.userInterfaceVolume + 0.001f) * 100.0f));
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString,
                        new Vector2(userInterfaceVolumePrevButton.Position.X + 55 - standardFont.MeasureString(tmpString).X * 0.35f / 2,
                        userInterfaceVolumePrevButton.Position.Y - 5) * resolutionFactor,
                        PEGame.FontColor_Standard, 0, Vector2.Zero, resolutionFactor * 0.35f, SpriteEffects.None, 0);
                    userInterfaceVolumeNextButton.Draw(resolutionFactor);
                    break;
            }

            // Closes the content panel's drawing before the button floes draw. The begin/end pair
            // must not overlap the per-button texture calls below.
            mediumFloe.GUIPanel.EndDrawTexture();

            // Each topic, Back and Accept button is drawn onto the panel of the floe created for
            // it.
            generalButtonFloe.GUIPanel.DrawTextureWithControllable(generalButton);
            videoButtonFloe.GUIPanel.DrawTextureWithControllable(videoButton);
            audioButtonFloe.GUIPanel.DrawTextureWithControllable(audioButton);
            backButtonFloe.GUIPanel.DrawTextureWithControllable(backButton);
            acceptButtonFloe.GUIPanel.DrawTextureWithControllable(acceptButton);
            #endregion
        }

        /// <summary>
        /// Passes the blend-in to the base frame and to all six floes, so the whole screen fades in
        /// together.
        /// </summary>
        public override void BlendIn()
        {
            base.BlendIn();
            
            mediumFloe.BlendIn();

            generalButtonFloe.BlendIn();
            videoButtonFloe.BlendIn();
            audioButtonFloe.BlendIn();
            backButtonFloe.BlendIn();
            acceptButtonFloe.BlendIn();
        }

        /// <summary>
        /// Passes the blend-out to the base frame and to all six floes. A floe added in the
        /// constructor also needs its own call here and in BlendIn.
        /// </summary>
        public override void BlendOut()
        {
            base.BlendOut();

            mediumFloe.BlendOut();

            generalButtonFloe.BlendOut();
            videoButtonFloe.BlendOut();
            audioButtonFloe.BlendOut();
            backButtonFloe.BlendOut();
            acceptButtonFloe.BlendOut();
        }
    }
}
