/*
 * Reads one level's XML file into game objects for a MortisLevel: platforms, interactive objects
 * with their animation states and trigger/response behaviors, the player, heart monitor, door,
 * camera, music, effect and background texture. Each public Get method opens a fresh XmlReader on
 * the resolved path, jumps to its section with ReadToFollowing and scans elements by name, so the
 * methods can be called in any order and every uncached call rereads the file. Nested sections are
 * handed to private Read methods as ReadSubtree readers, which those methods dispose; disposing
 * leaves the parent reader on the section's end tag, so the caller's loop carries on after it.
 * Unexpected elements inside interactive objects, behaviors and states raise
 * LevelFormattingException, while the flat sections ignore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using XNAUtils.screens.management;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using XNAUtils.screens;
using Mortis.src.GameStates;
using Microsoft.Xna.Framework.Input;
using Mortis.src.Triggers;
using Mortis.src.Responses;

namespace Mortis.src
{
    /// <summary>
    /// Holds the path of one level file and the level that created objects are bound to; each
    /// public method starts parsing from the top of the file again.
    /// </summary>
    class LevelLoader
    {
        /// <summary>
        /// Absolute file path built in the constructor; every public reader method opens it anew.
        /// </summary>
        private string levelPath;
        /// <summary>
        /// Passed to the constructor of each object created here so that the objects belong to this
        /// level.
        /// </summary>
        private MortisLevel level;
        /// <summary>
        /// Shared by the public Get methods, each of which assigns a new reader here and disposes
        /// it at the end of its using block; the private Read methods take their own subtree reader
        /// as a parameter, which shadows this field.
        /// </summary>
        System.Xml.XmlReader reader;
        //Temporarily will hold the loaded player so that it doesn't have to be reloaded.
        private Player loadedPlayer = null;

        public LevelLoader(MortisLevel level, string levelXMLPath)
        {
            // The working directory of the process is the base, so the level file is resolved
            // relative to where the game was started.
            string dir = System.IO.Directory.GetCurrentDirectory();
            // Uri resolves the relative asset path against the directory; AbsolutePath returns the
            // result percent-encoded, so a space in any folder name comes back as %20.
            string test = new System.Uri(new System.Uri(dir), "Resources/Content/Assets/level_xml/" + levelXMLPath).AbsolutePath;

            //Unfortunate hack that suggests a better way to use XML.Reader exists...
            levelPath = test.Replace("%20", " ");
            this.level = level;
        }

        /// <summary>
        /// Collects every platform element of the platforms section into MortisObjects. Child
        /// values accumulate in the locals below and a platform is emitted on each platform end
        /// tag, so a field missing from one platform keeps the previous platform's value (a second
        /// platform without boundingWidth reuses the first one's width). With no platforms element,
        /// ReadToFollowing leaves the reader at end of file and an empty list is returned.
        /// </summary>
        public List<MortisObject> GetPlatforms()
        {
            // Vector2 is a struct, so each MortisObject receives a copy, and changing these locals
            // for the next platform leaves platforms already added untouched.
            Vector2 position = new Vector2();
            string path = "";
            Vector2 boundingOffset = new Vector2();
            Vector2 boundingSize = new Vector2();
            List<MortisObject> platforms = new List<MortisObject>();

            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            // The loop below is not bounded by the platforms end tag; it runs to the end of the
            // file, and only platform end tags decide what is added.
            reader.ReadToFollowing("platforms");

            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "x":
                            position.X = reader.ReadElementContentAsFloat();
                            break;
                        case "y":
                            position.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "texture":
                            path = reader.ReadElementContentAsString();
                            break;
                        case "boundingHeight":
                            boundingSize.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "boundingWidth":
                            boundingSize.X = reader.ReadElementContentAsFloat();
                            break;
                        case "boundingOffsetX":
                            boundingOffset.X = reader.ReadElementContentAsFloat();
                            break;
                        case "boundingOffsetY":
                            boundingOffset.Y = reader.ReadElementContentAsFloat();
                            break;
                        default:
                            break;
                    }
                }
                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                {
                    if (reader.Name.Equals("platform"))
                    {
                        // Scale 1, no flip and the null last argument are fixed for every
                        // platform; only position, texture and bounds come from the file.
                        platforms.Add(new MortisObject(this.level, position, path, boundingSize, boundingOffset, 1f, SpriteEffects.None, null));
                    }
                }
            }

            return platforms;
            }
        }

        /// <summary>
        /// Builds one trigger from the type attribute of a trigger element. An unknown or missing
        /// type throws LevelFormattingException, while absent attributes reach Convert as null,
        /// which yields false, 0 or 0.0 rather than an exception.
        /// </summary>
        private Trigger ReadTrigger(XmlReader reader)
        {
            // Disposing the subtree reader moves the parent reader to the trigger's end tag, so
            // the caller continues after this element even on an early return.
            using (reader)
            {
                // A subtree reader starts before its root, so this first Read moves onto the
                // trigger element itself, where its attributes can be read.
                if (!reader.Read())
                    throw new LevelFormattingException();

                string type;

                switch (type = reader["type"])
                {
                    case "LifeTrigger":
                        return new LifeTrigger(reader["objectToMonitor"],
                                               Convert.ToBoolean(reader["triggerOnAlive"]));
                    case "ObjectCloseTrigger":
                        // Invariant culture makes a distance such as 2.5 parse the same way under
                        // every system locale.
                        return new ObjectCloseTrigger(reader["targetObjectName"],
                                                      (float)Convert.ToDouble(reader["triggerDistance"], System.Globalization.CultureInfo.InvariantCulture));
                    case "XGreaterThanTrigger":
                        // Integer conversion, so a value such as 12.5 throws FormatException.
                        return new XGreaterThanTrigger(Convert.ToInt32(reader["x"]));
                    default:
                        throw new LevelFormattingException();
                }
            }
        }

        /// <summary>
        /// Builds one response from the type attribute of a response element, reading only that
        /// element's attributes. A type outside the listed cases throws LevelFormattingException
        /// carrying the type name.
        /// </summary>
        private Response ReadResponse(XmlReader reader)
        {
            using (reader)
            {
                if (!reader.Read())
                    throw new LevelFormattingException();

                string type;

                switch (type = reader["type"])
                {
                    case "MoveToTargetResponse":
                        // These three options are optional; each becomes null when its attribute
                        // is absent rather than false or 0, so the move target receives an
                        // explicit no-value.
                        string xOnlyString = reader["xOnly"];
                        string speedString = reader["speed"];
                        string endOnCloseString = reader["endOnClose"];

                        bool? xOnly = xOnlyString == null ?
                            (bool?)null : Convert.ToBoolean(xOnlyString);
                        float? speed = speedString == null ?
                            (float?)null : (float?)Convert.ToDouble(speedString, System.Globalization.CultureInfo.InvariantCulture);
                        bool? endOnClose = endOnCloseString == null ?
                            (bool?)null : Convert.ToBoolean(endOnCloseString);

                        // The moveToTargetType attribute chooses between a named target object and
                        // a fixed point; any other value, including a missing one, throws.
                        switch(reader["moveToTargetType"])
                        {
                            case "MoveToTargetObject":
                                return new MoveToTargetResponse(
                                    new MoveToTargetObject(
                                        reader["targetName"], xOnly, speed, endOnClose));
                            case "MoveToTargetVector":
                                String xCoordinate = reader["x"];
                                String yCoordinate = reader["y"];

                                // Unlike the options above, both coordinates are required; they
                                // are parsed as integers, so x="40" y="-12" gives the target (40,
                                // -12), while a decimal throws FormatException.
                                if (xCoordinate == null)
                                    throw new LevelFormattingException("Missing required X coordinate on MoveToTargetVector");
                                if (yCoordinate == null)
                                    throw new LevelFormattingException("Missing required Y coordinate on MoveToTargetVector");

                                Vector2 target = new Vector2(
                                            Convert.ToInt32(xCoordinate),
                                            Convert.ToInt32(yCoordinate));

                                return new MoveToTargetResponse(
                                    new MoveToTargetVector(target, xOnly,
                                        speed, endOnClose));
                            default:
                                throw new LevelFormattingException();
                        }
                    case "StopMoveToTargetResponse":
                        return new StopMoveToTargetResponse();
                    case "HeartMonitorResponse":
                        return new HeartMonitorResponse(reader["patientName"]);
                    case "DoorOpenResponse":
                        return new DoorOpenResponse();
                    case "DoorCloseResponse":
                        return new DoorCloseResponse();
                    case "LifeChangingResponse":
                        // A missing setLifeTo attribute converts to false.
                        return new LifeChangingResponse(Convert.ToBoolean(reader["setLifeTo"]));
                    case "AnimationResponse":
                        return new AnimationResponse(reader["animationName"]);
                    default:
                        throw new LevelFormattingException(type);
                }
            }
        }

        /// <summary>
        /// Reads one behavior element: its optional oneTime and requireAll attributes and every
        /// trigger and response child, each added in document order. Any other child element throws
        /// LevelFormattingException.
        /// </summary>
        private Behavior ReadBehavior(XmlReader reader)
        {
            using (reader)
            {
                // Moves onto the behavior element itself so that its attributes are available.
                reader.Read();

                // The values given here stay in place when an attribute is absent; only attributes
                // present in the file overwrite them.
                Behavior behavior = new Behavior(null, null, true, false);
                string oneTimeString = reader["oneTime"];
                string requireAllString = reader["requireAll"];

                if (oneTimeString != null)
                    behavior.oneTime = Convert.ToBoolean(oneTimeString);
                if (requireAllString != null)
                    behavior.requireAll = Convert.ToBoolean(requireAllString);

                while (reader.Read())
                {
                    // Each child is consumed whole through ReadSubtree, so elements nested inside
                    // a trigger or response never reach this switch.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "trigger":
                                behavior.AddTrigger(ReadTrigger(reader.ReadSubtree()));
                                break;
                            case "response":
                                behavior.AddResponse(ReadResponse(reader.ReadSubtree()));
                                break;
                            default:
                                throw new LevelFormattingException("Not recognized: " + reader.Name);
                        }
                    }
                }

                return behavior;
            }
        }

        /// <summary>
        /// Reads a behaviors element into a list with one Behavior per behavior child, in document
        /// order; any other child throws LevelFormattingException.
        /// </summary>
        private IList<Behavior> ReadBehaviors(XmlReader reader)
        {
            using (reader)
            {
                bool requireAll = true;
                reader.Read();

                IList<Behavior> behaviors = new List<Behavior>();

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "behavior")
                        {
                            // Read before ReadSubtree, because once ReadBehavior disposes its
                            // subtree the parent sits on the end tag, which carries no attributes.
                            // bool.Parse throws on a missing attribute, so requireAll is required
                            // here even though ReadBehavior treats it as optional.
                            requireAll = bool.Parse(reader["requireAll"]);
                            Behavior behavior = ReadBehavior(reader.ReadSubtree());
                            // Both methods parse the same attribute, so this assignment stores the
                            // value ReadBehavior already set.
                            behavior.requireAll = requireAll;
                            behaviors.Add(behavior);
                        }
                        else
                            throw new LevelFormattingException("Expected behavior, got " + reader.Name);
                    }
                }

                return behaviors;
            }
        }

        /// <summary>
        /// Reads the animation states of an interactive mortis object.
        /// </summary>
        /// <returns>An AnimationInfo[] containing the states of the object. Guaranteed to have a AnimationInfo
        ///          for transition.</returns>
        private AnimationInfo[] readStates(System.Xml.XmlReader reader, string textureName)
        {
            // Fixed slots: 0 alive, 1 dead, 2 transition, 3 moving, 4 special. A slot whose
            // element is absent stays null, except the transition slot, which is filled below.
            AnimationInfo[] states = new AnimationInfo[5];

            using (reader)
            {
                //States must come after sheet_width and sheet_height in the XML document.
                int sheetWidth = -1;
                // -1 marks a size not yet read; readState throws on a negative size, which is how
                // the order rule above is enforced.
                int sheetHeight = -1;

                // Moves onto the states element so that the loop starts at its children.
                reader.Read();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "sheet_width":
                                sheetWidth = reader.ReadElementContentAsInt();
                                break;
                            case "sheet_height":
                                sheetHeight = reader.ReadElementContentAsInt();
                                break;
                            case "alive_state":
                                states[0] = readState(reader.ReadSubtree(), textureName, sheetWidth, sheetHeight);
                                break;
                            case "dead_state":
                                states[1] = readState(reader.ReadSubtree(), textureName, sheetWidth, sheetHeight);
                                break;
                            case "transition_state":
                                states[2] = readState(reader.ReadSubtree(), textureName, sheetWidth, sheetHeight);
                                // Set after readState returns, so a transition read from the file
                                // is flagged, while the fallback built below is not flagged by
                                // this line.
                                states[2].overrideTransition = true;
                                break;
                            case "moving_state":
                                states[3] = readState(reader.ReadSubtree(), textureName, sheetWidth, sheetHeight);
                                break;
                            case "special_state":
                                states[4] = readState(reader.ReadSubtree(), textureName, sheetWidth, sheetHeight);
                                break;
                            default:
                                throw new LevelFormattingException("Expected state, got " + reader.Name);
                        }
                    }
                }
            }

            //The transition state cannot be missing, so fill in with a default.
            if (states[2] == null)
            {
                //Shoddy transition
                textureName = "Assets/global/transitions/shoddy transition/shoddytransition";
                Boolean isLooping = false;
                Boolean isReversed = false;
                int sheetWidth = 3;
                int sheetHeight = 4;
                int start = 0;
                int end = 10;
                // Fallback used when the file has no transition_state: frames 0 to 10 of a 3 by 4
                // sheet in the global transitions texture, not looping, not reversed, at 10 frames
                // per second.
                states[2] = new AnimationInfo(new AnimationSlice(start, end), textureName, sheetWidth, sheetHeight, isLooping, isReversed, 10, false);
            }

            return states;
        }

        /// <summary>
        /// Reads a single animation state from a currently open reader.
        /// </summary>
        /// <param name="reader">A reader at readSubtree on the state.</param>
        /// <returns>The AnimationInfo for that state</returns>
        private AnimationInfo readState(System.Xml.XmlReader reader, string textureName, int width, int height)
        {
            // Checked before the subtree is used: a state that appears before sheet_width or
            // sheet_height still carries the -1 sentinel and is rejected.
            if (width < 0 || height < 0)
            {
                throw new LevelFormattingException("sheet_width and sheet_height must come before states");
            }

            using (reader)
            {
                reader.Read();

                int start = 0;
                int end = 0;
                Boolean loop = false;
                Boolean reverse = false;
                int FPS = 10;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "start":
                                start = reader.ReadElementContentAsInt();
                                break;
                            case "end":
                                end = reader.ReadElementContentAsInt();
                                break;
                            case "loop":
                                loop = reader.ReadElementContentAsBoolean();
                                break;
                            case "reverse":
                                reverse = reader.ReadElementContentAsBoolean();
                                break;
                            case "fps":
                                FPS = reader.ReadElementContentAsInt();
                                break;
                            default:
                                throw new LevelFormattingException("Not recognized: " + reader.Name);
                        }
                    }
                }

                // Texture and sheet size come from the caller, so every state of one object shares
                // the same texture and frame grid.
                return new AnimationInfo(new AnimationSlice(start, end), textureName, width, height, loop, reverse, FPS, false);
            }
        }
        /// <summary>
        /// Reads a single interactive mortis object from a currently open reader.
        /// </summary>
        /// <param name="reader">A reader at readSubtree on the interactive mortis object.</param>
        /// <returns>The interactive mortis object</returns>
        private MortisObject ReadInteractiveObject(XmlReader reader)
        {
            Vector2 position = new Vector2();
            string texture = string.Empty;
            Boolean alive = true;
            string key = string.Empty;
            float scale = 1;
            AnimationInfo[] states = null;
            IList<Behavior> behaviors = new List<Behavior>();
            Boolean alwaysCollide = false;
            Vector2 boundingOffset = new Vector2();
            Vector2 boundingSize = new Vector2();

            using (reader)
            {
                if (!reader.Read())
                    throw new LevelFormattingException();

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "x":
                                position.X = reader.ReadElementContentAsFloat();
                                break;
                            case "y":
                                position.Y = reader.ReadElementContentAsFloat();
                                break;
                            case "texture":
                                texture = reader.ReadElementContentAsString();
                                break;
                            case "alive":
                                alive = reader.ReadElementContentAsBoolean();
                                break;
                            case "key":
                                key = reader.ReadElementContentAsString();
                                break;
                            case "scale":
                                scale = reader.ReadElementContentAsFloat();
                                break;
                            case "behaviors":
                                // Several behaviors blocks are accepted: the warning is printed
                                // and the new behaviors are appended after the earlier ones, so
                                // blocks of 2 and 3 give 5.
                                if (behaviors.Count > 0)
                                    System.Console.WriteLine("Warning: multiple behaviors blocks!");

                                behaviors = behaviors.Concat(ReadBehaviors(reader.ReadSubtree()))
                                                     .ToList();
                                break;
                            case "alwaysCollide":
                                alwaysCollide = reader.ReadElementContentAsBoolean();
                                break;
                            case "states":
                                // Receives the texture value read so far, so the texture element
                                // must come before states for the states to use it.
                                states = readStates(reader.ReadSubtree(), texture);
                                break;
                            case "boundingHeight":
                                boundingSize.Y = reader.ReadElementContentAsFloat();
                                break;
                            case "boundingWidth":
                                boundingSize.X = reader.ReadElementContentAsFloat();
                                break;
                            case "boundingOffsetX":
                                boundingOffset.X = reader.ReadElementContentAsFloat();
                                break;
                            case "boundingOffsetY":
                                boundingOffset.Y = reader.ReadElementContentAsFloat();
                                break;
                            default:
                                throw new LevelFormattingException("Reading interactive object. Unexpected element: " + reader.Name);
                        }
                    }
                }

                // A states element is required, because states stays null otherwise and indexing
                // it throws NullReferenceException. The object initializer runs after the
                // constructor, so the scale of 1 passed here is replaced by the file value.
                return new InteractiveMortisObject(level, position, texture, boundingSize, boundingOffset, 1, SpriteEffects.None, true, behaviors)
                {
                    stateInfoAlive = states[0],
                    stateInfoDead = states[1],
                    stateInfoTransition = states[2],
                    stateInfoMoving = states[3],
                    stateInfoSpecial = states[4],
                    Scale = scale,
                    IsAlive = alive,
                    key = key,
                    alwaysCollide = alwaysCollide
                };
            }
        }

        /// <summary>
        /// Collects every interactiveObject child of the interactiveObjects element into a
        /// dictionary keyed by each object's key; any other child throws LevelFormattingException.
        /// </summary>
        private IDictionary<string, MortisObject> ReadInteractiveMortisObjects(XmlReader reader)
        {
            IDictionary<string, MortisObject> levelObjects = new Dictionary<string, MortisObject>();

            using (reader)
            {
                reader.Read();

                IList<Behavior> behaviors = new List<Behavior>();

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "interactiveObject")
                        {
                            MortisObject obj = ReadInteractiveObject(reader.ReadSubtree());
                            // Dictionary.Add throws ArgumentException on a repeated key, so two
                            // objects with the same key abort loading.
                            levelObjects.Add(obj.key, obj);
                        }
                        else
                            throw new LevelFormattingException("Expected behavior, got " + reader.Name);
                    }
                }

                return levelObjects;
            }
        }

        /// <summary>
        /// Opens the file, finds the interactiveObjects section and hands its subtree to
        /// ReadInteractiveMortisObjects, which disposes the subtree before this using block
        /// disposes the file reader.
        /// </summary>
        public IDictionary<string, MortisObject> GetInteractiveMortisObjects()
        {
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
                reader.ReadToFollowing("interactiveObjects");
                // ReadSubtree needs the reader to be on an element, so the level must contain
                // interactiveObjects; otherwise ReadToFollowing stops at end of file.
                return ReadInteractiveMortisObjects(reader.ReadSubtree());
            }
        }

        /// <summary>
        /// Returns the cached player when one exists, so every call after the first returns the
        /// same instance without reopening the file. Otherwise reads x, y and scale from the player
        /// element and ignores other children.
        /// </summary>
        public Player GetPlayer()
        {
            if (loadedPlayer != null)
            {
                return loadedPlayer;
            }

            Vector2 position = new Vector2();
            float scale = 1f;
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            // With no player element the reader lands at end of file, the loop does not run, and
            // the fallback below gives a player at (0, 0) with scale 1.
            reader.ReadToFollowing("player");
            //Stops reader at first line
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "x":
                            position.X = reader.ReadElementContentAsFloat();
                            break;
                        case "y":
                            position.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "scale":
                            scale = reader.ReadElementContentAsFloat();
                            break;
                        default:
                            break;
                    }
                }
                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                {
                    if (reader.Name.Equals("player"))
                    {
                        // Cached here, so later calls, including the one inside GetCamera, receive
                        // this same instance.
                        loadedPlayer = new Player(level, position);
                        loadedPlayer.Scale = scale;
                        return loadedPlayer;
                    }
                }
            }
            // Reached only when the player end tag is never seen; the player is still cached.
            loadedPlayer = new Player(level, position);
            loadedPlayer.Scale = scale;
            return loadedPlayer;
            }
        }

        /// <summary>
        /// Reads the heart_rate_monitor element into a HeartMonitor, or returns null when the file
        /// has none. Unknown children are ignored, and multiple behaviors blocks are appended in
        /// order.
        /// </summary>
        public HeartMonitor GetHeartMonitor()
        {
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            Vector2 position = new Vector2();
            float scale = 0.8f;
            string texture = "";
            string key = ""; //If the key field is an empty string, then there is no heart monitor

            IList<Behavior> behaviors = new List<Behavior>();

            //Stops reader at heartRateMonitor
            reader.ReadToFollowing("heart_rate_monitor");
            // Without the element, ReadToFollowing ends at end of file, this loop does not run and
            // the key check below returns null.
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "x":
                            position.X = reader.ReadElementContentAsFloat();
                            break;
                        case "y":
                            position.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "scale":
                            scale = reader.ReadElementContentAsFloat();
                            break;
                        case "key":
                            key = reader.ReadElementContentAsString();
                            break;
                        case "behaviors":
                            if (behaviors.Count > 0)
                                System.Console.WriteLine("Warning: multiple behaviors blocks!");

                            // ReadBehaviors disposes its subtree, leaving this reader on the
                            // behaviors end tag, so the next Read continues with the monitor's
                            // remaining children.
                            behaviors = behaviors.Concat(ReadBehaviors(reader.ReadSubtree()))
                                                 .ToList();
                            break;
                        case "texture":
                            texture = reader.ReadElementContentAsString();
                            break;
                        default:
                            break;
                    }
                }
                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                {
                    if (reader.Name.Equals("heart_rate_monitor"))
                    {
                        // Built as soon as the end tag is reached, whether or not a key was read.
                        HeartMonitor heartMonitor = new HeartMonitor(level, position, texture, behaviors);
                        heartMonitor.Scale = scale;

                        return heartMonitor;
                    }
                }
            }
            // Reached only when the end tag was never seen; a monitor is then built only if a key
            // was read.
            if (!key.Equals(""))
            {
                HeartMonitor heartMonitor = new HeartMonitor(level, position, texture, behaviors);
                heartMonitor.Scale = scale;
                return heartMonitor;
            }
            return null;
            }
        }

        /// <summary>
        /// Reads the position, scale, open flag, key and behaviors of the door element into a Door;
        /// unknown children are ignored.
        /// </summary>
        public Door GetDoor()
        {
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            Vector2 position = new Vector2();
            float scale = 0.8f;
            Boolean open = false;
            IList<Behavior> behaviors = new List<Behavior>();
            string key = "";

            //Stops reader at door
            reader.ReadToFollowing("door");
            // Without a door element the loop does not run and the fallback below is used.
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "x":
                            position.X = reader.ReadElementContentAsFloat();
                            break;
                        case "y":
                            position.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "scale":
                            scale = reader.ReadElementContentAsFloat();
                            break;
                        case "open":
                            open = reader.ReadElementContentAsBoolean();
                            break;
                        case "behaviors":
                            if (behaviors.Count > 0)
                                System.Console.WriteLine("Warning: multiple behaviors blocks!");

                            behaviors = behaviors.Concat(ReadBehaviors(reader.ReadSubtree()))
                                                 .ToList();
                            break;
                        case "key":
                            key = reader.ReadElementContentAsString();
                            break;
                        default:
                            break;
                    }
                }
                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                {
                    if (reader.Name.Equals("door"))
                    {
                        Door door = new Door(level, position, open, key);
                        door.Scale = scale;
                        door.behaviors = behaviors;
                        return door;
                    }
                }
            }
            //Should never get here
            Door defaultDoor = new Door(level, position, open, key);
            // With no door element this yields a closed door at (0, 0) with scale 0.8; unlike the
            // door built above, it gets no behaviors assigned.
            defaultDoor.Scale = scale;
            return defaultDoor;
            }
        }

        /// <summary>
        /// Reads the camera's x, y and zoom and builds a camera bound to the level's player; a
        /// missing camera element gives position (0, 0) and zoom 1.
        /// </summary>
        public Camera GetCamera()
        {
            Vector2 position = new Vector2();
            float zoom = 1f;
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            reader.ReadToFollowing("camera");
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "x":
                            position.X = reader.ReadElementContentAsFloat();
                            break;
                        case "y":
                            position.Y = reader.ReadElementContentAsFloat();
                            break;
                        case "zoom":
                            zoom = reader.ReadElementContentAsFloat();
                            break;
                        default:
                            break;
                    }
                }
                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                {
                    if (reader.Name.Equals("camera"))
                    {
                        // GetPlayer may open its own reader and assign it to the shared reader
                        // field; this method reads nothing more afterwards, and the using block
                        // disposes the reader it opened, not the field's new value.
                        return new Camera(level, GetPlayer(), false, zoom, position);
                    }
                }
            }
            return new Camera(level, GetPlayer(), false, zoom, position);
            }
        }

        /// <summary>
        /// Returns the text of the first music element, or the default track path when the file has
        /// none.
        /// </summary>
        public string GetMusic()
        {
            string music = "Assets/SFX_Music/Droning";
            // CloseInput makes disposing the XmlReader also close the StreamReader and the file
            // stream beneath it.
            using (reader = System.Xml.XmlReader.Create(new System.IO.StreamReader(System.IO.File.OpenRead(this.levelPath)), new XmlReaderSettings { CloseInput = true }))
            {
            if (reader.ReadToFollowing("music"))
            {
                // ReadToFollowing returned true, so the reader sits on the music start tag that
                // ReadElementContentAsString requires.
                music = reader.ReadElementContentAsString();
            }
            return music;
            }
        }

        /// <summary>
        /// Reads the effect element's name, technique and parameter name/value pairs into a
        /// MortisEffect. With no effect element the loop does not run, and an effect with empty
        /// name and technique is returned.
        /// </summary>
        public MortisEffect GetEffect()
        {
            using (reader = System.Xml.XmlReader.Create(levelPath))
            {
            reader.ReadToFollowing("effect");

            string name = string.Empty;
            string technique = string.Empty;
            string parameterName = string.Empty;
            string parameterValue = string.Empty;
            IDictionary<string, string> parameters = new Dictionary<string, string>();

            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "name":
                            name = reader.ReadElementContentAsString();
                            break;
                        case "technique":
                            technique = reader.ReadElementContentAsString();
                            break;
                        case "parameters":
                            // This inner loop also runs to the end of the file, so the outer loop
                            // stops after it; name and technique therefore have to come before
                            // parameters, and a name element inside parameters is taken as a
                            // parameter name.
                            while (reader.Read())
                            {
                                if (reader.IsStartElement())
                                {
                                    switch (reader.Name)
                                    {
                                        case "name":
                                            parameterName = reader.ReadElementContentAsString();
                                            break;
                                        case "value":
                                            parameterValue = reader.ReadElementContentAsString();
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else if (reader.NodeType.Equals(XmlNodeType.EndElement))
                                {
                                    if (reader.Name.Equals("parameter"))
                                    {
                                        // Each parameter end tag adds the latest name and value,
                                        // so a value omitted from one parameter keeps the previous
                                        // parameter's value, and a repeated name makes
                                        // Dictionary.Add throw ArgumentException.
                                        parameters.Add(parameterName, parameterValue);
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }

            }

            MortisEffect effect = new MortisEffect(level, name, technique);
            // Each parameter's name is registered on the effect before its value is set.
            foreach (String key in parameters.Keys)
            {
                effect.AddParameterName(key);
                effect.AddParameterValue(key, parameters[key]);
            }

            return effect;
            }
        }

        /// <summary>
        /// Returns the first texture element found after the background start tag, or an empty
        /// string when there is no background element. The search is not limited to the background
        /// element and continues to the end of the file.
        /// </summary>
        public string GetBackgroundTexture()
        {
            string texture = "";
            using (reader = System.Xml.XmlReader.Create(new System.IO.StreamReader(System.IO.File.OpenRead(this.levelPath)), new XmlReaderSettings { CloseInput = true }))
            {
            if (reader.ReadToFollowing("background"))
            {
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "texture":
                                texture = reader.ReadElementContentAsString();
                                return texture;
                            default:
                                break;
                        }
                    }
                }
            }
            return texture;
            }
        }
    }
}
