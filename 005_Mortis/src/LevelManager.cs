/*
 * Keeps the ordered list of level files and the current level, builds each level through
 * MortisLevel and shows it with LoadingScreen, then listens to the new player's Killed event and
 * the door's Entered event. Entering the door advances to the next file, wrapping from the last
 * back to the first, and dying reloads the current file.
 */
using System;
using XNAUtils.screens.management;
using Mortis.src.GameStates;
using XNAUtils.screens;
using Microsoft.Xna.Framework;

namespace Mortis.src
{
    class LevelManager
    {
        /// <summary>
        /// The number of levels; it is also the length of levelPathes and the modulus used for
        /// wrapping.
        /// </summary>
        private static int LAST_LEVEL = 5;

        private string[] levelPathes = new string[LAST_LEVEL];

        private MortisLevel currentLevel;
        /// <summary>
        /// Index into levelPathes; after construction, only EnteredEventHandler changes it.
        /// </summary>
        private int currentLevelNumber;
        private ScreenManager screenManager;

        public MortisLevel CurrentLevel
        {
            get { return currentLevel; }
        }

        public LevelManager(ScreenManager screenManager)
        {
            this.screenManager = screenManager;
            currentLevelNumber = 0;
            this.levelPathes[0] = "level_cat_fish.xml";
            this.levelPathes[1] = "level_kid_cat.xml";
            this.levelPathes[2] = "level_fisherman.xml";
            this.levelPathes[3] = "level_mushroom_test.xml";
            this.levelPathes[4] = "level_hospital_test.xml";
        }
        public void LoadLevel()
        {
            LoadLevel(this.currentLevelNumber);
        }

        /// <summary>
        /// Exits the running level, then builds, loads and initializes the level at levelNumber and
        /// shows it. The old sound effect is disposed only when the number differs from
        /// currentLevelNumber, so reloading the same level keeps it.
        /// </summary>
        public void LoadLevel(int levelNumber)
        {
            if (this.currentLevel != null)
            {
                if (currentLevelNumber != levelNumber)
                {
                    this.currentLevel.soundEffect.Dispose();
                }
                this.currentLevel.ExitScreen();
            }
            this.currentLevel = new MortisLevel(this.screenManager);
            this.currentLevel.LoadLevel(levelPathes[levelNumber]);
            this.currentLevel.Initialize();

            LoadingScreen.Load(this.screenManager, true, PlayerIndex.One, this.currentLevel);

            Player player = this.currentLevel.player;
            // The new level must register its door under "door"; the cast requires that object to
            // be a Door.
            Door door = (Door)this.currentLevel.ObjectRegister["door"];

            // The handlers attach to the newly built player and door, so each load wires up its
            // own level's objects.
            player.Killed += new Player.KilledEventHandler(this.KilledEventHandler);
            door.Entered += new Door.EnteredEventHandler(this.EnteredEventHandler);
        }
        
        public void EnteredEventHandler(Object sender)
        {
            if (this.currentLevelNumber < LAST_LEVEL)
            {
                // Runs before currentLevelNumber is updated, so LoadLevel sees a different number
                // and disposes the old sound effect; from index 4, (4 + 1) % 5 loads index 0.
                LoadLevel((this.currentLevelNumber + 1) % LAST_LEVEL);
            }
            this.currentLevelNumber = (this.currentLevelNumber + 1) % LAST_LEVEL;
        }

        public void KilledEventHandler(Object sender)
        {
            // Reloads the same number, so the sound effect is not disposed.
            LoadLevel();
            LoadingScreen.Load(this.screenManager, true, PlayerIndex.One, CurrentLevel);
        }
    }
}
