/*
 * Keeps the game's user settings in memory, reads them from a Settings.xml file in an XNA storage
 * container, writes them back, and pushes environment and audio values into the running game.
 * Initialize starts an asynchronous chain: the device selector callback opens the container, and
 * the container callback hands control to the game's delayed initialization. Load and Save only
 * touch the file once that chain has stored a container. Load fills the settings structs, taking
 * each value from the XML when it is present and correctly typed and a fixed default otherwise.
 * Save writes the file-backed values back under the same category and element names, and all
 * values pass through LoadProperty and SaveProperty, which tag each element with its type name and
 * format numbers with one fixed culture.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
    public class PESettings : PEBase
    {
        /// <summary>
        /// Written by the asynchronous storage callbacks and read by other methods; volatile makes
        /// writes from the callback thread visible to other threads.
        /// </summary>
        private volatile StorageDevice storageDevice;
        /// <summary>
        /// Null until ContainerOpened succeeds; Dispose disposes and clears it, and DeviceSelected
        /// calls Dispose before opening a new one so a reselected device does not leave an old
        /// container open.
        /// </summary>
        private volatile StorageContainer storageContainer;
        /// <summary>
        /// Fixed culture for every number written or parsed, so the file reads the same whatever
        /// the user's locale; a volume of 0.8 is stored as "0.8" even where the local decimal
        /// separator is a comma.
        /// </summary>
        private System.IFormatProvider xmlCulture;
        /// <summary>
        /// Set once the selector has been requested, so repeated Initialize calls do not start a
        /// second selector chain.
        /// </summary>
        private bool isInitialized;

        public bool graphicsApplyNecessary;

        public General general;
        public Video video;
        public Audio audio;
        public Network network;
        /// <summary>
        /// Four slots allocated by the constructor; Load and Save walk them by index, and the index
        /// also names the XML elements Player0 to Player3.
        /// </summary>
        public Player[] players;
        public Field field;
        public Instructions instructions;

        /// <summary>Gets the important properties for the player settings.</summary>
        public struct Player
        {
            public enum Type { None, Local, Artificial, Network }
            public Type type;

            public enum Difficulty { Easy, Medium, Hard, Extreme }
            public Difficulty difficulty;

            public string name;
            public Color color;
        }

        /// <summary>Holds some general settings.</summary>
        public struct General
        {
            /// <summary>Specifies the language used.</summary>
            public PEGame.SupportedLanguages language;

            /// <summary>Holds the two options for standard view setting.</summary>
            public enum StandardView { Perspective, Orthogonal }
            /// <summary>Specifies if "Perspective" or "Orthogonal" is the standard view.</summary>
            public StandardView standardView;

            /// <summary>Holds the three options for camera flight setting.</summary>
            public enum CameraFlight { None, Distant, Near }
            /// <summary>Specifies the kind of camera flight.</summary>
            public CameraFlight cameraFlight;

            /// <summary>Specifies if walk animation is used.</summary>
            public bool walkAnimation;
            /// <summary>Specifies if automatic cleaning up (removing of schanze) is used.</summary>
            public bool automaticCleanUp;
        }

        /// <summary>Holds all settings for video and graphic.</summary>
        public struct Video
        {
            /// <summary>Specifies if the game should be started full screen.</summary>
            public bool fullscreen;

            /// <summary>Specifies the width of the backbuffer.</summary>
            public ushort resolutionWidth;
            /// <summary>Specifies the height of the backbuffer.</summary>
            public ushort resolutionHeight;

            /// <summary>Specifies the brightness setting slider position.</summary>
            public float brightness;

            /// <summary>Specifies the antialiasing value for graphics.</summary>
            public ushort antiAliasing;
            /// <summary>Specifies if water reflections are used.</summary>
            public bool waterReflections;
            /// <summary>Specifies if shadows shall be displayed.</summary>
            public bool shadows;

            /// <summary>Holds the options for environmental effects.</summary>
            public enum Environment { None, Few, Many }
            /// <summary>Specifies which environmental effects shall be displayed.</summary>
            public Environment environment;

            /// <summary>Specifies if the blooming effect should be used.</summary>
            public bool blooming;
        }

        /// <summary>Holds all settings for audio.</summary>
        public struct Audio
        {
            /// <summary>Specifies the main volume.</summary>
            public float mainVolume;
            /// <summary>Specifies the music volume.</summary>
            public float musicVolume;
            /// <summary>Specifies the background sound volume.</summary>
            public float backgroundVolume;
            /// <summary>Specifies the sound effect volume.</summary>
            public float effectVolume;
            /// <summary>Specifies the user interface (GUI) volume.</summary>
            public float userInterfaceVolume;
        }

        /// <summary>Holds all settings for network.</summary>
        public struct Network
        {
            /// <summary>Specifies if voice chat in network games should be used.</summary>
            public bool voiceChat;
        }

        /// <summary>Holds all settings for gameplay field.</summary>
        public struct Field
        {
            public PEFloeField.FieldShape shape;
        }

        /// <summary>Holds all settings for instructions.</summary>
        public struct Instructions
        {
            public bool show;
        }


 
        /// <summary>
        /// Only prepares the culture and the player array; the settings keep their default field
        /// values until Load runs, and storage is untouched until Initialize.
        /// </summary>
        public PESettings(PEGame game) : base(game)
        {
            this.xmlCulture = new System.Globalization.CultureInfo("en-GB");
            this.players = new Player[4];
        }

        /// <summary>
        /// Starts asynchronous storage device selection and returns at once; DeviceSelected
        /// continues the chain, and the game's DelayedInitialize is called from a callback once
        /// storage is ready or unavailable.
        /// </summary>
        public void Initialize()
        {
            if (isInitialized) return;
            StorageDevice.BeginShowSelector(DeviceSelected, Thread.CurrentThread);
            isInitialized = true;
        }

        /// <summary>
        /// Disposes and clears the container, so afterwards StorageContainer returns null and Load
        /// and Save skip the file; a second call does nothing because of the null check.
        /// </summary>
        public void Dispose()
        {
            if (storageContainer != null)
            {
                storageContainer.Dispose();
                storageContainer = null;
            }
        }

        /// <summary>
        /// Rebuilds the settings: each category element is looked up and passed to LoadProperty,
        /// which returns false for a missing node, a missing element or a wrong type, and the
        /// statement then assigns the default. A missing, unreadable or unparsable file therefore
        /// yields a full set of defaults rather than an error.
        /// </summary>
        public void Load()
        {
            XElement xSettings = null;
            XElement xCategory = null;
            XElement xElement = null;
            // Without an open container, or before the file has ever been saved, xSettings stays
            // null and so does every category below, so all defaults apply.
            if (storageContainer != null && !storageContainer.IsDisposed && storageContainer.FileExists("Settings.xml"))
            {
                try
                {
                    // Any read or XML parse error is only logged and leaves xSettings null.
                    using (Stream stream = storageContainer.OpenFile("Settings.xml", FileMode.Open))
                    {
                        XDocument xFile = XDocument.Load(stream);
                        // Only a root element named Settings is used; any other root leaves
                        // xSettings null.
                        xSettings = xFile.Element("Settings");
                    }
                }
                catch (Exception) { PEGame.Debug("Could not read Settings.xml!"); }
            }

            // xCategory is only reassigned when the file had a Settings root, so without one every
            // later lookup sees null; a root that lacks a category also gives null through
            // Element.
            if (xSettings != null) xCategory = xSettings.Element("General");
            // Language is not read from the file: it starts as en and switches to the first
            // supported language whose enum name equals the current UI culture's two-letter code.
            this.general.language = PEGame.SupportedLanguages.en;
            foreach (PEGame.SupportedLanguages language in PEGame.GetEnumValues(typeof(PEGame.SupportedLanguages)))
                if (language.ToString() == System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) { this.general.language = language; break; }
            // On failure LoadProperty leaves default(T), which the statement then overwrites with
            // the setting's own default, for example Near for CameraFlight.
            if (!this.LoadProperty(xCategory, "StandardView", out this.general.standardView)) this.general.standardView = General.StandardView.Perspective;
            if (!this.LoadProperty(xCategory, "CameraFlight", out this.general.cameraFlight)) this.general.cameraFlight = General.CameraFlight.Near;
            if (!this.LoadProperty<bool>(xCategory, "WalkAnimation", out this.general.walkAnimation)) this.general.walkAnimation = true;
            if (!this.LoadProperty<bool>(xCategory, "AutomaticCleanUp", out this.general.automaticCleanUp)) this.general.automaticCleanUp = true;

            if (xSettings != null) xCategory = xSettings.Element("Video");
            // Full screen and resolution come from the current graphics device manager and
            // anti-aliasing is a fixed 4, none of them read from the file; Save does not write
            // them either.
            this.video.fullscreen = this.game.graphics.IsFullScreen;
            this.video.resolutionWidth = (ushort)this.game.graphics.PreferredBackBufferWidth;
            this.video.resolutionHeight = (ushort)this.game.graphics.PreferredBackBufferHeight;
            this.video.antiAliasing = 4;
            if (!this.LoadProperty<float>(xCategory, "Brightness", out this.video.brightness)) this.video.brightness = 1.0f;
            if (!this.LoadProperty<bool>(xCategory, "WaterReflections", out this.video.waterReflections)) this.video.waterReflections = true;
            if (!this.LoadProperty<bool>(xCategory, "Shadows", out this.video.shadows)) this.video.shadows = true;
            if (!this.LoadProperty<Video.Environment>(xCategory, "Environment", out this.video.environment)) this.video.environment = Video.Environment.Many;
            if (!this.LoadProperty<bool>(xCategory, "Blooming", out this.video.blooming)) this.video.blooming = true;
            
            if (xSettings != null) xCategory = xSettings.Element("Audio");
            if (!this.LoadProperty<float>(xCategory, "Main", out this.audio.mainVolume)) this.audio.mainVolume = 1.0f;
            if (!this.LoadProperty<float>(xCategory, "Music", out this.audio.musicVolume)) this.audio.musicVolume = 0.8f;
            if (!this.LoadProperty<float>(xCategory, "Background", out this.audio.backgroundVolume)) this.audio.backgroundVolume = 0.8f;
            if (!this.LoadProperty<float>(xCategory, "Effect", out this.audio.effectVolume)) this.audio.effectVolume = 1.0f;
            if (!this.LoadProperty<float>(xCategory, "UserInterface", out this.audio.userInterfaceVolume)) this.audio.userInterfaceVolume = 1.0f;

            if (xSettings != null) xCategory = xSettings.Element("Network");
            if (!this.LoadProperty<bool>(xCategory, "VoiceChat", out this.network.voiceChat)) this.network.voiceChat = true;

            if (xSettings != null) xCategory = xSettings.Element("Player");
            for (ushort player = 0; player < this.players.Length; player++)
            {
                // xElement starts null and is only set when a Player category exists, so without
                // one every player gets defaults; a missing PlayerN child also yields null.
                if (xCategory != null) xElement = xCategory.Element("Player" + player);
                // The default types make player 0 local, player 1 artificial and the remaining
                // slots empty.
                if (!this.LoadProperty<Player.Type>(xElement, "Type", out this.players[player].type))
                    switch (player)
                    {
                        case 0: this.players[player].type = Player.Type.Local; break;
                        case 1: this.players[player].type = Player.Type.Artificial; break;
                        default: this.players[player].type = Player.Type.None; break;
                    }
                if (!this.LoadProperty<Player.Difficulty>(xElement, "Difficulty", out this.players[player].difficulty)) this.players[player].difficulty = Player.Difficulty.Medium;
                // A missing name leaves null from LoadProperty, and the || short-circuits before
                // Length is read; both null and empty names become the localized player label plus
                // the one-based index, so index 2 gets the label followed by " 3".
                if (!this.LoadProperty<string>(xElement, "Name", out this.players[player].name) || this.players[player].name.Length == 0) this.players[player].name = this.game.rm.GetString("PlayerSetup_PlayerName") + " " + (player + 1);
                // The % 4 maps each index to red, blue, green or yellow in that order; with four
                // players it equals the index.
                if (!this.LoadProperty<Color>(xElement, "Color", out this.players[player].color))
                    switch (player % 4)
                    {
                        case 0: this.players[player].color = PEGame.PlayerColor_Red; break;
                        case 1: this.players[player].color = PEGame.PlayerColor_Blue; break;
                        case 2: this.players[player].color = PEGame.PlayerColor_Green; break;
                        case 3: this.players[player].color = PEGame.PlayerColor_Yellow; break;
                    }
            }

            if (xSettings != null) xCategory = xSettings.Element("Field");
            if (!this.LoadProperty<PEFloeField.FieldShape>(xCategory, "Shape", out this.field.shape)) this.field.shape = PEFloeField.FieldShape.Original;

            if (xSettings != null) xCategory = xSettings.Element("Instructions");
            if (!this.LoadProperty<bool>(xCategory, "Show", out this.instructions.show)) this.instructions.show = true;
        }

        /// <summary>
        /// Writes the file anew: a tree mirroring the categories Load reads is built in memory,
        /// then saved over Settings.xml with FileMode.Create, which replaces any existing file.
        /// Without an open container nothing is written, and write errors are only logged.
        /// </summary>
        public void Save()
        {
            if (storageContainer == null || storageContainer.IsDisposed) return;

            XDocument xFile = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes")
                );
            XElement xSettings = new XElement("Settings");
            xFile.Add(xSettings);

            XElement xCategory = new XElement("General");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "StandardView", this.general.standardView);
            this.SaveProperty(xCategory, "CameraFlight", this.general.cameraFlight);
            this.SaveProperty(xCategory, "WalkAnimation", this.general.walkAnimation);
            this.SaveProperty(xCategory, "AutomaticCleanUp", this.general.automaticCleanUp);

            xCategory = new XElement("Video");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "Brightness", this.video.brightness);
            this.SaveProperty(xCategory, "WaterReflections", this.video.waterReflections);
            this.SaveProperty(xCategory, "Shadows", this.video.shadows);
            this.SaveProperty(xCategory, "Environment", this.video.environment);
            this.SaveProperty(xCategory, "Blooming", this.video.blooming);

            xCategory = new XElement("Audio");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "Main", this.audio.mainVolume);
            this.SaveProperty(xCategory, "Music", this.audio.musicVolume);
            this.SaveProperty(xCategory, "Background", this.audio.backgroundVolume);
            this.SaveProperty(xCategory, "Effect", this.audio.effectVolume);
            this.SaveProperty(xCategory, "UserInterface", this.audio.userInterfaceVolume);

            xCategory = new XElement("Network");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "VoiceChat", this.network.voiceChat);

            xCategory = new XElement("Player");
            xSettings.Add(xCategory);
            XElement xElement;
            for (ushort player = 0; player < this.players.Length; player++)
            {
                // Element names Player0 to Player3 must match the names Load looks up.
                xElement = new XElement("Player" + player);
                xCategory.Add(xElement);
                this.SaveProperty(xElement, "Type", this.players[player].type);
                this.SaveProperty(xElement, "Difficulty", this.players[player].difficulty);
                this.SaveProperty(xElement, "Name", this.players[player].name);
                this.SaveProperty(xElement, "Color", this.players[player].color);
            }

            xCategory = new XElement("Field");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "Shape", this.field.shape);

            xCategory = new XElement("Instructions");
            xSettings.Add(xCategory);
            this.SaveProperty(xCategory, "Show", this.instructions.show);

            try
            {
                using (Stream stream = storageContainer.OpenFile("Settings.xml", FileMode.Create))
                    xFile.Save(stream);
            }
            catch (Exception) { PEGame.Debug("Could not write Settings.xml!"); }
        }

        /// <summary>
        /// Exposes the container to other code, returning null instead of a container that has been
        /// disposed.
        /// </summary>
        public StorageContainer StorageContainer { get { if (this.storageContainer == null || this.storageContainer.IsDisposed) return null; else return this.storageContainer; } }

        /// <summary>
        /// Pushes settings into the game only after the game has initialized; before that the call
        /// does nothing. The environment is rebuilt and its content reloaded only when its current
        /// setting differs from video.environment, and each volume is assigned only when it has
        /// changed, which avoids redundant setter calls when Apply is called repeatedly.
        /// </summary>
        public void Apply()
        {
            if (this.game.IsInitialized && this.game.environment.CurrentEnvironmentSetting != this.video.environment)
            {
                this.game.environment.Initialize();
                this.game.environment.LoadContent(this.game.Content);
            }
            
            if (this.game.IsInitialized)
            {
                if (this.game.soundSystem.MainVolume != this.audio.mainVolume) this.game.soundSystem.MainVolume = this.audio.mainVolume;
                if (this.game.soundSystem.MusicVolume != this.audio.musicVolume) this.game.soundSystem.MusicVolume = this.audio.musicVolume;
                if (this.game.soundSystem.BackgroundVolume != this.audio.backgroundVolume) this.game.soundSystem.BackgroundVolume = this.audio.backgroundVolume;
                if (this.game.soundSystem.EffectVolume != this.audio.effectVolume) this.game.soundSystem.EffectVolume = this.audio.effectVolume;
                if (this.game.soundSystem.UserInterfaceVolume != this.audio.userInterfaceVolume) this.game.soundSystem.UserInterfaceVolume = this.audio.userInterfaceVolume;
            }
        }

        /// <summary>
        /// Reads one typed child element and reports success; on false the out value is default(T)
        /// and the caller substitutes its own default. The element's first attribute must be named
        /// type and equal T's full name, the form SaveProperty writes, so a value saved as another
        /// type is ignored. Enums are parsed by member name, case-sensitively; Color is rebuilt
        /// from its packed unsigned integer; everything else goes through Convert.ChangeType with
        /// the fixed culture. Any parse exception is logged and treated as failure.
        /// </summary>
        public bool LoadProperty<T>(XElement parentNode, string name, out T value)
        {
            Type type = typeof(T);
            if (parentNode != null)
            {
                XElement element = parentNode.Element(name);
                if (element != null && element.HasAttributes && element.FirstAttribute.Name == "type" && element.FirstAttribute.Value == type.FullName)
                    try
                    {
                        // A base type of Enum identifies enum types such as Player.Type; a stored
                        // "Local" parses back, while "local" would throw and fall into the catch.
                        if (type.BaseType == typeof(Enum)) value = (T)Enum.Parse(type, element.Value, false);
                        else if (type == typeof(Color))
                        {
                            Color c = new Color();
                            // The text must be a decimal unsigned integer as SaveProperty writes
                            // it; out-of-range or non-numeric text throws and lands in the catch.
                            c.PackedValue = Convert.ToUInt32(element.Value, xmlCulture);
                            value = (T)(object)c;
                        }
                        else value = (T)Convert.ChangeType(element.Value, type, this.xmlCulture);
                        return true;
                    }
                    catch (Exception) { PEGame.Debug("LoadProperty failed for: " + name); }
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Appends one child named name, with a type attribute holding T's type name and text
        /// holding the value formatted with the fixed culture. Enums are written as member names,
        /// booleans as True or False and Color as its packed value, each in the form LoadProperty
        /// parses back. Returns false and writes nothing only when the parent is null.
        /// </summary>
        public bool SaveProperty<T>(XElement parentNode, string name, T value)
        {
            if (parentNode == null) return false;

            string valueString;
            if (value is Color)
            {
                Color c = (Color)(object)value;
                valueString = c.PackedValue.ToString(xmlCulture);
            }
            else valueString = string.Format(this.xmlCulture, "{0}", value);

            XElement element = new XElement(name);
            // typeof(T) is the static type argument, not the runtime type of value, so it must
            // match the type LoadProperty is later called with.
            element.Add(new XAttribute("type", typeof(T).ToString()));
            element.SetValue(valueString);
            parentNode.Add(element);
            return true;
        }

        /// <summary>
        /// Completes device selection. If ending the selector throws, it waits one second and shows
        /// the selector again, repeating until it succeeds. A null or disconnected device lets the
        /// game continue initializing without opening a container. Otherwise any previous container
        /// is disposed and a new one is opened asynchronously, continuing in ContainerOpened. Other
        /// exceptions are stored on the game rather than thrown on the callback thread.
        /// </summary>
        private void DeviceSelected(IAsyncResult ar)
        {
            try
            {
                try { this.storageDevice = StorageDevice.EndShowSelector(ar); }
                catch (Exception) { System.Threading.Thread.Sleep(1000); StorageDevice.BeginShowSelector(DeviceSelected, System.Threading.Thread.CurrentThread); return; }

                if (this.storageDevice == null || !this.storageDevice.IsConnected) { this.game.DelayedInitialize(); return; }

                this.Dispose();
                this.storageDevice.BeginOpenContainer("Pingvinas", ContainerOpened, Thread.CurrentThread);
            }
            catch (Exception e) { this.game.exception = e; }
        }

        /// <summary>
        /// Stores the opened container and then signals the game to continue initializing; a
        /// failure to open restarts the whole device selection after a one-second wait, and other
        /// exceptions are stored on the game.
        /// </summary>
        private void ContainerOpened(IAsyncResult ar)
        {
            try
            {
                try { this.storageContainer = storageDevice.EndOpenContainer(ar); }
                catch (Exception) { Thread.Sleep(1000); StorageDevice.BeginShowSelector(DeviceSelected, Thread.CurrentThread); return; }

                this.game.DelayedInitialize();
            }
            catch (Exception e) { this.game.exception = e; }
        }
    }
}
