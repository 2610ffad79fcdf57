using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    /// <summary>
    /// Plays the game's named sounds in four volume groups under a main volume. Music and the
    /// ambience loop; every other sound is a one-shot that may overlap others. Sounds with an
    /// emitter are placed in 3D with the camera as listener.
    /// </summary>
    public class PESoundSystem : PEBase
    {
        #region Category enumeration
        /// <summary>
        /// Volume groups, one per volume setting besides the main volume.
        /// </summary>
        enum Category
        {
            Music,
            Background,
            Effect,
            UserInterface
        }
        #endregion

        #region Voice class
        /// <summary>
        /// A playing instance with what its volume and placement depend on.
        /// </summary>
        class Voice
        {
            public string Name;
            public Category Category;
            public PEModel Emitter;
            public SoundEffectInstance Instance;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Every sound name the game plays, with its volume group. Each is loaded as
        /// "Sounds/" + name.
        /// </summary>
        static readonly Dictionary<string, Category> categories = new Dictionary<string, Category>
        {
            { "Ambient", Category.Background },
            { "Gull", Category.Background },
            { "Music_Intro", Category.Music },
            { "Music_Ingame", Category.Music },
            { "Button", Category.UserInterface },
            { "Game_Won", Category.Effect },
            { "Game_Lost", Category.Effect },
            { "Penguin_Selected", Category.Effect },
            { "Penguin_Placed", Category.Effect },
            { "Penguin_Played", Category.Effect },
            { "Floe_Break", Category.Effect }
        };

        /// <summary>
        /// Loaded sounds; null until LoadContent.
        /// </summary>
        Dictionary<string, SoundEffect> sounds = null;
        /// <summary>
        /// Requests made before the sounds were loaded; LoadContent plays them.
        /// </summary>
        List<KeyValuePair<string, PEModel>> pendingRequests = new List<KeyValuePair<string, PEModel>>();
        List<Voice> voices = new List<Voice>();

        float mainVolume = 1f;
        /// <summary>
        /// Group volumes, indexed by Category.
        /// </summary>
        float[] groupVolumes = { 1f, 1f, 1f, 1f };
        bool isMuted = false;

        AudioListener listener = new AudioListener();
        AudioEmitter audioEmitter = new AudioEmitter();
        #endregion

        #region Constructor
        public PESoundSystem(PEGame game) : base(game)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Takes the saved volumes, which PESettings.Apply does not push before the game is
        /// initialized.
        /// </summary>
        public void Initialize()
        {
            // World units are large (the camera stays several hundred units from the board), so
            // the distance at which a positional sound starts to fade is raised accordingly.
            SoundEffect.DistanceScale = 500f;

            MainVolume = game.settings.audio.mainVolume;
            MusicVolume = game.settings.audio.musicVolume;
            BackgroundVolume = game.settings.audio.backgroundVolume;
            EffectVolume = game.settings.audio.effectVolume;
            UserInterfaceVolume = game.settings.audio.userInterfaceVolume;
        }

        /// <summary>
        /// Loads every sound, then starts the sounds requested before.
        /// </summary>
        public void LoadContent(ContentManager contentManager)
        {
            sounds = new Dictionary<string, SoundEffect>();
            foreach (string name in categories.Keys)
            {
                sounds[name] = contentManager.Load<SoundEffect>("Sounds/" + name);
            }

            foreach (KeyValuePair<string, PEModel> request in pendingRequests)
            {
                Play(request.Key, request.Value);
            }
            pendingRequests.Clear();
        }

        /// <summary>
        /// Releases finished one-shots and moves positional sounds with their emitters and the
        /// camera. Runs after the camera update.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                if (voices[i].Instance.State == SoundState.Stopped)
                {
                    voices[i].Instance.Dispose();
                    voices.RemoveAt(i);
                }
                else if (voices[i].Emitter != null)
                {
                    Apply3D(voices[i]);
                }
            }
        }

        /// <summary>
        /// Stops every sound. Safe when nothing was initialized or loaded.
        /// </summary>
        public void Dispose()
        {
            foreach (Voice voice in voices)
            {
                voice.Instance.Dispose();
            }
            voices.Clear();
            pendingRequests.Clear();
        }

        /// <summary>
        /// Plays a sound without placement.
        /// </summary>
        public void Play(string name)
        {
            Play(name, null);
        }

        /// <summary>
        /// Plays a sound at the emitter's position, or without placement when the emitter is
        /// null. A music starts looping and stops the other music; a request for a loop that is
        /// already playing changes nothing.
        /// </summary>
        public void Play(string name, PEModel emitter)
        {
            if (sounds == null)
            {
                pendingRequests.Add(new KeyValuePair<string, PEModel>(name, emitter));
                return;
            }

            Category category = categories[name];
            bool isLooped = category == Category.Music || name == "Ambient";
            if (isLooped)
            {
                for (int i = voices.Count - 1; i >= 0; i--)
                {
                    if (voices[i].Name == name) return;
                    if (category == Category.Music && voices[i].Category == Category.Music)
                    {
                        voices[i].Instance.Dispose();
                        voices.RemoveAt(i);
                    }
                }
            }

            Voice voice = new Voice();
            voice.Name = name;
            voice.Category = category;
            voice.Emitter = emitter;
            voice.Instance = sounds[name].CreateInstance();
            voice.Instance.IsLooped = isLooped;
            voice.Instance.Volume = GetVolume(category);
            voice.Instance.Play();
            // The placement is only kept once the instance has its source, i.e. after Play.
            if (emitter != null) Apply3D(voice);
            voices.Add(voice);
        }

        float GetVolume(Category category)
        {
            return isMuted ? 0f : mainVolume * groupVolumes[(int)category];
        }

        void SetGroupVolume(Category category, float value)
        {
            groupVolumes[(int)category] = MathHelper.Clamp(value, 0f, 1f);
            ApplyVolumes();
        }

        void ApplyVolumes()
        {
            foreach (Voice voice in voices)
            {
                voice.Instance.Volume = GetVolume(voice.Category);
            }
        }

        void Apply3D(Voice voice)
        {
            listener.Position = game.camera.Position;
            listener.Forward = game.camera.Direction;
            listener.Up = game.camera.Up;
            audioEmitter.Position = voice.Emitter.Position;
            voice.Instance.Apply3D(listener, audioEmitter);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Silences every sound while true; false restores the set volumes.
        /// </summary>
        public bool IsMuted
        {
            get { return isMuted; }
            set
            {
                isMuted = value;
                ApplyVolumes();
            }
        }

        /// <summary>
        /// Factor on all volumes, 0 to 1.
        /// </summary>
        public float MainVolume
        {
            get { return mainVolume; }
            set
            {
                mainVolume = MathHelper.Clamp(value, 0f, 1f);
                ApplyVolumes();
            }
        }

        /// <summary>
        /// Volume of the music, 0 to 1.
        /// </summary>
        public float MusicVolume
        {
            get { return groupVolumes[(int)Category.Music]; }
            set { SetGroupVolume(Category.Music, value); }
        }

        /// <summary>
        /// Volume of the ambience and the gulls, 0 to 1.
        /// </summary>
        public float BackgroundVolume
        {
            get { return groupVolumes[(int)Category.Background]; }
            set { SetGroupVolume(Category.Background, value); }
        }

        /// <summary>
        /// Volume of the penguin, floe and game end sounds, 0 to 1.
        /// </summary>
        public float EffectVolume
        {
            get { return groupVolumes[(int)Category.Effect]; }
            set { SetGroupVolume(Category.Effect, value); }
        }

        /// <summary>
        /// Volume of the button clicks, 0 to 1.
        /// </summary>
        public float UserInterfaceVolume
        {
            get { return groupVolumes[(int)Category.UserInterface]; }
            set { SetGroupVolume(Category.UserInterface, value); }
        }
        #endregion
    }
}
