/*
 * Plays one layer of an event in Unity: the XML parser fills the layer's sounds, control parameter
 * name and envelope, and Start then turns them into playing AudioSources. Start resolves the
 * control parameter, sorts the sounds by start position, creates one source (plus a helper when
 * neighbouring sounds overlap), loads each clip through the project's sound definitions, and runs
 * a first UpdateSounds. Each later Update calls UpdateSounds again, which picks the sounds whose
 * range holds the current parameter value and sets their volume, pitch and crossfade. Start must
 * run before Update or priority, since both need sortedSounds and audioSources.
 */
using System;
using System.Collections.Generic;

namespace FMOOD
{
    public class Layer : Node<Layer>
    {
        public string name;
        public string controlParameterName;
        public float volume = 1;
        public Event evnt;
        public float pan;
        public Dictionary<string, Sound> sounds = new Dictionary<string, Sound>();
        public EventParameter controlParameter;
        public Envelope envelope;
        /// <summary>
        /// Computes the crossfade weights between neighbouring sounds in SetupSource.
        /// </summary>
        FMOOD.Internal.Blender linearBlender = new FMOOD.Internal.Blender();

        public Layer Clone()
        {
            // The new layer holds the same sounds dictionary object, so adding to or removing from
            // it affects both layers; fields not listed, such as volume and pan, keep their
            // initial values.
            return new Layer
            {
                name = name,
                controlParameterName = controlParameterName,
                evnt = evnt,

                sounds = sounds,
                envelope = envelope.Clone(),
                project = project,
            };
        }

        /// <summary>
        /// Filled by Start in ascending startPosition order, so index i and i + 1 are neighbours on
        /// the parameter axis.
        /// </summary>
        Sound[] sortedSounds;
        List<UnityEngine.AudioSource> audioSources = new List<UnityEngine.AudioSource>();
        /// <summary>
        /// Assigned while parsing the "name" element and needed by Start for its sound definition
        /// lookups.
        /// </summary>
        internal EventProject project;

        public void Start(UnityEngine.GameObject go=null)
        {
            controlParameter = evnt.GetParameter(controlParameterName);
            envelope.Setup(evnt);

            // Copies the dictionary values into an array and sorts them, because overlap checks
            // and crossfades compare each sound only with the one before and after it.
            sortedSounds = new Sound[sounds.Count];
            int count = 0;
            foreach (Sound sound in sounds.Values)
            {
                sortedSounds[count] = sound;
                count++;
            }
            Array.Sort<Sound>(sortedSounds, delegate(Sound snd1, Sound snd2) { return snd1.startPosition.CompareTo(snd2.startPosition); });

            // The first source is always created; the priority getter reads it.
            audioSources.Add(FMOOD.Internal.Helper.Create<UnityEngine.AudioSource>(go, name));
            // A second source exists only when some pair of neighbours overlaps, so two sounds can
            // sound together during a crossfade.
            if (CheckIfOverlappingSoundsExists())
            {
                audioSources.Add(FMOOD.Internal.Helper.Create<UnityEngine.AudioSource>(go, name + "_helper"));
            }

            for (int i = 0; i < sortedSounds.Length; ++i)
            {
                string clipName = project.GetRegistratedSoundDef(sortedSounds[i].name).waveformFilename;
                // Resources.Load takes a path without extension: "Ogg/Wind_loop_A_ext.ogg" becomes
                // "Ogg/Wind_loop_A_ext".
                clipName = clipName.Split('.')[0]; // remove extension
                UnityEngine.AudioClip audioClip = UnityEngine.Resources.Load(clipName) as UnityEngine.AudioClip;
                Sound sound = sortedSounds[i];
                if (sound != null) sound.audioClip = audioClip;
            }

            UpdateSounds();
            
            for (int i = 0; i < audioSources.Count; ++i)
            {
                // In Unity 0 is fully 2D and 1 fully 3D, so 0.25 leaves the sound mostly 2D.
                audioSources[i].spatialBlend = 0.25f;
                audioSources[i].Play();
            }
        }

        public int priority
        {
            get
            {
                return audioSources[0].priority;
            }
            set
            {
                for (int i = 0; i < audioSources.Count; ++i)
                    audioSources[i].priority = value;
            }
        }

        internal void Update()
        {
            UpdateSounds();
        }

        ~Layer()
        {
            for (int i = 0; i < audioSources.Count; ++i)
            {
                FMOOD.Internal.Helper.Destroy(audioSources[i]);
                audioSources[i] = null;
            }
            audioSources = null;
        }

        /// <summary>
        /// Only consecutive sounds in sorted order are compared, and touching ranges do not count.
        /// Example: a sound at 0 with length 0.6 and the next at 0.5 give 0.6 &gt; 0.5, so true.
        /// </summary>
        bool CheckIfOverlappingSoundsExists()
        {
            for (int i = 0; i < sortedSounds.Length - 1; i++)
            {
                float end = sortedSounds[i].startPosition + sortedSounds[i].length;
                float otherStart = sortedSounds[i + 1].startPosition;
                if (end > otherStart) return true;
            }
            return false;
        }

        /// <summary>
        /// Sets loop, pitch, volume, pan and clip on one source for the sound at the given sorted
        /// index, and starts playback if needed.
        /// </summary>
        void SetupSource(UnityEngine.AudioSource source, int sortedSoundIndex, float parameter)
        {
            Sound sound = sortedSounds[sortedSoundIndex];

            if (sound.loopMode == Sound.LoopMode.LoopAndCutoff || sound.loopMode == Sound.LoopMode.LoopAndPlayToEnd)
                source.loop = true;

            if (sound.autoPitchEnabled)
            {
                // A reference of 0 skips pitching, which keeps GetPitchForParameter from dividing
                // by zero.
                if (sound.autopitchReference != 0.0f)
                {
                    source.pitch = GetPitchForParameter(sound, parameter);
                }
            }

            float factor = 1.0f;
            //Crossfading with previous sound
            float prevStart = 0.0f;
            // When the parameter lies inside the overlap with the previous sound (from this
            // sound's start up to the previous sound's end), the blender's second output scales
            // this sound's volume.
            if (sortedSoundIndex - 1 >= 0)
            {
                Sound prevSound = sortedSounds[sortedSoundIndex - 1];
                prevStart = prevSound.startPosition + prevSound.length;

                if (prevStart >= parameter)
                {
                    float p;
                    float fin;
                    linearBlender.Blend(parameter, new FMOOD.Internal.Range(sound.startPosition, prevStart), out p, out fin);
                    factor *= fin;
                }
            }

            // Crossfading with next sound
            float nextStart = 1.0f;
            // When the parameter has reached the next sound's start, the overlap runs from there
            // to this sound's end and the blender's first output scales the volume; outside both
            // overlaps factor stays 1.
            if (sortedSoundIndex + 1 < sortedSounds.Length)
            {
                nextStart = sortedSounds[sortedSoundIndex + 1].startPosition;
                if (parameter >= nextStart)
                {
                    float p;
                    float fout;
                    linearBlender.Blend(parameter, new FMOOD.Internal.Range(nextStart, sound.startPosition + sound.length), out p, out fout);
                    factor *= p;
                }
            }

            float envelopeFactor = 1.0f;
            if (envelope != null)
            {
                envelopeFactor = envelope.volume;
            }

            // Example: layer volume 1, envelope 0.8, sound volume 0.5 and factor 1 give 0.4.
            source.volume = this.volume * envelopeFactor * sound.volume * factor;
            source.panStereo = pan;

            // Already setup on other audioSource ? Then don't set again
            if (sound.audioClip != source.clip || !source.isPlaying)
            {
                // Reached when the clip changed or the source stopped, so a clip already playing
                // is not restarted on every update.
                source.clip = sound.audioClip;
                // startTimeMode starts as StartAtRandomTime and the Sound parser does not set it.
                if (sound.startTimeMode == Sound.StartTimeMode.StartAtRandomTime)
                {
                    source.time = UnityEngine.Random.Range(0.0f, sound.audioClip.length);
                }
                source.Play();
            }
        }

        /// <summary>
        /// The pitch is linear in the parameter: parameter 0.5 with reference 0.25 gives pitch 2.
        /// </summary>
        float GetPitchForParameter(Sound sound, float parameter)
        {
            float pitchFactor = parameter / sound.autopitchReference;
            return pitchFactor;
        }

        void UpdateSounds()
        {
            // A sound is active when its start ≤ parameter ≤ start + length, with both ends
            // inclusive.
            float parameter = controlParameter.value;
            int count = 0;
            int audioSourceIndex = 0;
            for (int i = 0; i < sortedSounds.Length; ++i)
            {
                Sound sound = sortedSounds[i];
                float start = sound.startPosition;
                if (start <= parameter && parameter <= start + sound.length)
                {
                    // Consecutive sounds alternate between the sources: with two sources, sounds 3
                    // and 4 use sources 1 and 0; with one source, every active sound uses source
                    // 0.
                    audioSourceIndex = i % audioSources.Count;
                    SetupSource(audioSources[audioSourceIndex], i, parameter);
                    count++;
                }
            }

            // With fewer than two active sounds, the source not used last is silenced. When
            // nothing is active, every source is stopped. The % 2 assumes at most two sources.
            if (count == 0)
            {
                for (int i = 0; i < audioSources.Count; ++i)
                {
                    audioSources[i].Stop();
                    audioSources[i].clip = null;
                }
            }
            else if (count < 2 && audioSources.Count > 1)
            {
                audioSources[(audioSourceIndex+1) % 2].Stop();
                audioSources[(audioSourceIndex+1) % 2].clip = null;
            }
        }

        internal override ReadElementBody xmlElementParser
        {
            get
            {
                return (reader, project) =>
                {
                    switch (reader.Name)
                    {
                        case "name":
                            // The project is kept here so that Start can later look up sound
                            // definitions.
                            name = ExtractXMLStringContent(reader);
                            this.project = project;
                            break;
                        case "sound":
                            Sound sound = ReadElement<Sound>(reader, project);
                            // Dictionary.Add throws on a second sound with the same name.
                            sounds.Add(sound.name, sound);
                            break;
                        case "controlparameter":
                            controlParameterName = ExtractXMLStringContent(reader);
                            break;
                        case "envelope":
                            envelope = Node<Layer>.ReadElement<Envelope>(reader, project);
                            break;
                        default: reader.Skip(); break;
                    }
                };
            }
        }
    }
}
