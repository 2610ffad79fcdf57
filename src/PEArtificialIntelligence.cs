using System;
using Microsoft.Xna.Framework;
using System.Threading;
using System.Collections.Generic;

namespace Packeis
{
    /// <summary>
    /// Computer player that keeps a search tree in preallocated parallel arrays indexed by game
    /// state number. One tree, rooted at treePlacingAndPlayingRoot, follows the real game. Each
    /// player whose penguins no longer share ice with an opponent also gets a separate cleanup tree
    /// in treeCleanupRoots.
    /// </summary>
    public class PEArtificialIntelligence : PEBase
    {
        //A gamestate consists of a fishCount array, a score array, a penguin state array, turning player and possibly child states. Nothing else!
        private const int MaxGameStateCount = 280000;
        /// <summary>
        /// Upper bound on the children one state can have, because CreateChildren writes child
        /// indices into a fixed row of gsChildStates.
        /// </summary>
        private const int MaxChildStateCount = 106 + 2;//(this value must remain, it is precomputed), at least 6*16+1 is required, 6*(int)distance(mostupperlefttile,mostlowerrighttile)
        private Thread memoryAllocationThread;
        private int[,] gsChildStates;//CreateChildren() fills this one entry at a time, legally written to and read by threads
        private ushort[] gsChildStateCount;//illegally written to while loop running (possibly Recycle(...)), legally written to by CreateChildren() when setting count to 0 and then again incrementally while iterating, illegally read by AlphaBeta(...)
        private sbyte[,] gsFishCountArray;//fills lock by recycler and legal Recycle(...) calls, legally read by most
        private ushort[,] gsScores;//fills  lock by recycler and legal Recycle(...) calls, legally read by most
        private byte[,] gsPlayerStates;//fills lock by recycler and legal Recycle(...) calls, legally read by most
        private sbyte[] gsTurningPlayer;
        private int treePlacingAndPlayingRoot;//state to place and play
        private ushort treePlacingAndPlayingQuality;
        private Int32[] treeCleanupRoots;//state to cleanup, is copy of root every index except for active player index
        private ushort[] treeCleanupQualities;//used to determine the Depth of the tree
        private ushort treeArrayWidth;
        private ushort treeArrayHeight;
        private ushort treePlayerCount;//players with non-null object
        private volatile Thread thread;//thinker in the master thread
        private ThreadStart threadMasterStart;
        private ushort threadRequestedQuality;
        private ushort threadCurrentQuality;//used to determine the Depth of the tree
        private int threadTreeRoot;
        private ParameterizedThreadStart threadSlaveStart;
        private int threadSlaveCount;//number of slaves, MUST be positive!
        private Int16[] threadSlaveResults;//must be initialized with short.minvalue!
        private int threadWinningTurn;
        private volatile UInt32 threadElapsedMilliseconds;//note: threads are also informed of the elapsed milliseconds
        /// <summary>
        /// Pool of scratch 10x10 boards that the flood-fill helpers copy a state into, because the
        /// flood fill overwrites the cells it visits.
        /// </summary>
        private static List<sbyte[]> recyclerFishCountArray;//trying dynamic widths/heights in 10x10 array templates!
        private List<Int32> recyclerGameState;
        private ParameterizedThreadStart recyclerGameStateThreadStart;
        private volatile bool recyclerEmpty;//hints the thought processes that their current job should be aborted

        /// <summary>
        /// Only creates delegates and the pools; the large arrays are allocated later on a
        /// background thread. Callers should wait for IsMemoryAllocationDone before Initialize or
        /// RequestTurn.
        /// </summary>
        public PEArtificialIntelligence(PEGame game)
            : base(game)
        {
            threadMasterStart = new ThreadStart(MasterThreadFunction);
            threadSlaveStart = new ParameterizedThreadStart(SlaveThreadFunction);//parameter(int) is the index (0-threadingType)
            recyclerGameStateThreadStart = new ParameterizedThreadStart(RecycleGameStateThreadFunction);//parameter the game state index that iterates over it and recycles everything inside
            recyclerFishCountArray = new List<sbyte[]>(32);
            recyclerGameState = new List<Int32>(MaxGameStateCount);
            // -1 means "no state" for every state index field; Recycle and GetGameState treat
            // negative indices as absent.
            treePlacingAndPlayingRoot = -1;
            threadTreeRoot = -1;
            threadWinningTurn = -1;
            threadSlaveCount = 2;
#if XBOX
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 4 });
#endif
            this.memoryAllocationThread = new Thread(this.MemoryAllocationThreadFunction);
            this.memoryAllocationThread.IsBackground = true;
            this.memoryAllocationThread.Start();
        }

        /// <summary>
        /// Allocates every state array once, for MaxGameStateCount states, then pushes every index
        /// into the free list so GetGameState can hand them out. The null checks keep arrays that
        /// already exist.
        /// </summary>
        private void MemoryAllocationThreadFunction()
        {
            try
            {
#if XBOX
                Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
#endif
                Thread.CurrentThread.Name = "PEArtificialIntelligence::MemoryAllocationThreadFunction()";
                // The delay postpones this allocation until after startup.
                Thread.Sleep(5000);
                if (this.gsChildStates == null)
                    this.gsChildStates = new int[MaxGameStateCount, MaxChildStateCount];
                if (this.gsChildStateCount == null)
                    this.gsChildStateCount = new ushort[MaxGameStateCount];
                if (this.gsFishCountArray == null)
                    this.gsFishCountArray = new sbyte[MaxGameStateCount, 10 * 10];
                if (this.gsScores == null)
                    this.gsScores = new ushort[MaxGameStateCount, 4];
                if (this.gsPlayerStates == null)
                    this.gsPlayerStates = new byte[MaxGameStateCount, 4];
                if (this.gsTurningPlayer == null)
                    this.gsTurningPlayer = new sbyte[MaxGameStateCount];
                while (recyclerFishCountArray.Count < 32)
                    Recycle(new sbyte[10 * 10]);
                // Each index is pushed with no children, so Recycle adds it to the free list
                // directly.
                while (this.recyclerGameState.Count < MaxGameStateCount)
                    Recycle(this.recyclerGameState.Count, -1);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Thread.Sleep(100);
                // Clearing the field is what IsMemoryAllocationDone reports.
                this.memoryAllocationThread = null;
            }
            catch (Exception e)
            {
                // Exceptions on worker threads are handed to the game object so the main thread
                // can surface them.
                game.exception = e;
            }
        }

        #region Public
        /// <summary>
        /// Builds a fresh root from the live board. Board cells use one encoding: a positive value
        /// is the fish on a floe, 0 is water, and a negative value is a penguin. The units digit of
        /// a penguin gives -(player index + 1) and the tens digit gives its standing-alone status.
        /// For example, -12 is player 1's penguin with status 1.
        /// </summary>
        public void Initialize()
        {
            // The tree must not be rebuilt while the master thread is reading it.
            if (thread != null)
                return;
            treeArrayWidth = game.floeField.Width;
            treeArrayHeight = game.floeField.Height;
            treePlayerCount = (ushort)game.playerManager.ActivePlayers.Length;
            // Trailing null players are dropped, so treePlayerCount is one past the last active
            // player.
            while (treePlayerCount > 0)
            {
                if (game.playerManager.ActivePlayers[treePlayerCount - 1] != null)
                    break;
                --treePlayerCount;
            }
            Recycle(treePlacingAndPlayingRoot, -1);
            sbyte[] fca = game.floeField.GetFishCountArray();
            treePlacingAndPlayingRoot = GetGameState(-1);
            Buffer.BlockCopy(fca, 0, gsFishCountArray, treePlacingAndPlayingRoot * 10 * 10, fca.Length);
            // The turning player uses the same -(index + 1) encoding as board cells: player 0 is
            // -1 and player 2 is -3. The expression -t - 1 used throughout turns it back into an
            // index.
            gsTurningPlayer[treePlacingAndPlayingRoot] = (sbyte)(-1 * game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer) - 1);
            UpdateStandingAloneStatus(treePlacingAndPlayingRoot);
            for (ushort i = 0; i < treePlayerCount; i++)
            {
                // Player state above 3 means penguins are still to be placed, stored as 3 +
                // remaining. With 4 penguins per player and 1 placed, the state is 3 + 3 = 6.
                // UpdatePlayerStates below leaves such values untouched and works out the others,
                // so a player who has placed all starts from 0 (a reused state may hold more).
                if (game.playerManager.ActivePlayers[i] == null)
                    gsPlayerStates[treePlacingAndPlayingRoot, i] = 0;
                else if (game.playerManager.ActivePlayers[i].VisitedFloesCount < game.playerManager.PenguinsPerPlayer)
                    gsPlayerStates[treePlacingAndPlayingRoot, i] = (byte)(3 + game.playerManager.PenguinsPerPlayer - game.playerManager.ActivePlayers[i].VisitedFloesCount);
                else
                    gsPlayerStates[treePlacingAndPlayingRoot, i] = 0;
            }
            UpdatePlayerStates(treePlacingAndPlayingRoot);
            treePlacingAndPlayingQuality = 1;
            if (treeCleanupRoots != null)
            {
                foreach (Int32 ri in treeCleanupRoots)
                    Recycle(ri, -1);
            }
            // A player whose state is already below 3 has no penguin that shares ice with an
            // opponent. That player gets a copy of the root in which only they move.
            treeCleanupRoots = new Int32[treePlayerCount];
            treeCleanupQualities = new ushort[treePlayerCount];
            for (ushort p = 0; p < treePlayerCount; p++)
            {
                treeCleanupQualities[p] = 1;
                if (gsPlayerStates[treePlacingAndPlayingRoot, p] < 3)
                {
                    treeCleanupRoots[p] = GetGameState(treePlacingAndPlayingRoot);
                    gsTurningPlayer[treeCleanupRoots[p]] = (sbyte)(-1 * p - 1);
                }
                else
                    treeCleanupRoots[p] = -1;
            }
        }

        /// <summary>
        /// Thinking time is measured in game time, and only while a search thread exists. The
        /// master thread compares it against its deepening limits.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (thread != null)
                threadElapsedMilliseconds += (UInt32)gameTime.ElapsedGameTime.TotalMilliseconds;
        }

        /// <summary>
        /// Non-blocking. The first call starts a search and returns false, and later calls also
        /// return false while it runs. The first call after the search has finished returns true
        /// with the chosen move. Quality scales the search depth.
        /// </summary>
        public bool RequestTurn(ushort quality, out Point penguinPosition, out Point destinationFloePosition)
        {
            if (quality <= 0)
                quality = 1;
            penguinPosition = new Point(-1, -1);
            destinationFloePosition = new Point(-1, -1);
            if (thread == null)
            {
                // A finished search is read back by comparing the winning child's board with the
                // root. The cell that went from penguin to 0 is the penguin's origin. The cell
                // that went from fish to penguin is the destination.
                if (threadWinningTurn >= 0 && threadRequestedQuality > 1)
                {
                    for (ushort y = 0; y < treeArrayHeight; y++)
                    {
                        for (ushort x = 0; x < treeArrayWidth; x++)
                        {
                            if (gsFishCountArray[threadWinningTurn, y * treeArrayWidth + x] != gsFishCountArray[threadTreeRoot, y * treeArrayWidth + x])
                            {
                                if (gsFishCountArray[threadTreeRoot, y * treeArrayWidth + x] < 0 && gsFishCountArray[threadWinningTurn, y * treeArrayWidth + x] == 0)
                                    penguinPosition = new Point(x, y);
                                else if (gsFishCountArray[threadTreeRoot, y * treeArrayWidth + x] > 0 && gsFishCountArray[threadWinningTurn, y * treeArrayWidth + x] < 0)
                                    destinationFloePosition = new Point(x, y);
                            }
                        }
                    }
                    // While placing (state above 3) only a destination exists, so a missing origin
                    // is accepted only in that case.
                    if (gsPlayerStates[threadTreeRoot, -gsTurningPlayer[threadTreeRoot] - 1] > 3 || penguinPosition.X >= 0)
                    {
                        if (destinationFloePosition.X >= 0)
                        {
                            // Clearing the result makes the next call start a new search instead
                            // of returning the same move again.
                            threadWinningTurn = -1;
                            return true;//AI is done
                        }
                    }
                    throw new Exception("The AI was not able to find a valid turn!");
                }
                if (treePlacingAndPlayingRoot < 0)
                    Initialize();
                if (treePlacingAndPlayingRoot < 0)
                    return false;
                // A player with a cleanup tree is searched there to depth 100. Only the time
                // limits in MasterThreadFunction stop the deepening.
                if (treeCleanupRoots != null && treeCleanupRoots.Length >= game.playerManager.ActivePlayerCount && game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer) < treeCleanupRoots.Length && treeCleanupRoots[game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer)] >= 0)
                {
                    threadTreeRoot = treeCleanupRoots[game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer)];
                    threadRequestedQuality = 100;
                }
                else
                {
                    threadTreeRoot = treePlacingAndPlayingRoot;
                    // During placement the depth is one ply per player, so each search covers one
                    // placement by every player.
                    if (gsPlayerStates[threadTreeRoot, -gsTurningPlayer[threadTreeRoot] - 1] > 3)
                        threadRequestedQuality = treePlayerCount;
                    else
                        threadRequestedQuality = (ushort)(quality * treePlayerCount);
                }
                // Reset before the thread starts, because the master thread reads this value for
                // its time limits.
                threadElapsedMilliseconds = 0;
                thread = new Thread(threadMasterStart);
                thread.IsBackground = true;
                thread.Start();
            }
            return false;
        }

        /// <summary>
        /// Advances both kinds of tree to the child that matches a move made on the real board. A
        /// child matches when both the origin and destination cells differ from its parent.
        /// Negative coordinates are ignored.
        /// </summary>
        public void NotifyTurn(Point penguinPosition, Point destinationFloePosition)
        {
            if (penguinPosition.X < 0 || penguinPosition.Y < 0 || destinationFloePosition.X < 0 || destinationFloePosition.Y < 0)
                return;
            // The tree cannot be advanced while search threads are walking it.
            if (thread != null)
                throw new Exception("There was a notification about a turn while the AI was thinking! Don't play when the AI is thinking!");
            bool found = false;
            Int32 winningChildState = -1;
            if (treePlacingAndPlayingRoot >= 0)
            {
                for (int i = 0; i < gsChildStateCount[treePlacingAndPlayingRoot]; i++)
                {
                    if (gsFishCountArray[treePlacingAndPlayingRoot, penguinPosition.Y * treeArrayWidth + penguinPosition.X] != gsFishCountArray[gsChildStates[treePlacingAndPlayingRoot, i], penguinPosition.Y * treeArrayWidth + penguinPosition.X] && gsFishCountArray[treePlacingAndPlayingRoot, destinationFloePosition.Y * treeArrayWidth + destinationFloePosition.X] != gsFishCountArray[gsChildStates[treePlacingAndPlayingRoot, i], destinationFloePosition.Y * treeArrayWidth + destinationFloePosition.X])
                    {
                        if (treeCleanupRoots != null)
                        {
                            for (ushort p = 0; p < treePlayerCount; p++)
                            {
                                // A player who leaves the contested state in this move gets a new
                                // cleanup tree copied from the resulting state, replacing any old
                                // one.
                                if (gsPlayerStates[treePlacingAndPlayingRoot, p] >= 3 && gsPlayerStates[gsChildStates[treePlacingAndPlayingRoot, i], p] < 3)
                                {
                                    Recycle(treeCleanupRoots[p], -1);
                                    treeCleanupRoots[p] = GetGameState(gsChildStates[treePlacingAndPlayingRoot, i]);
                                    gsTurningPlayer[treeCleanupRoots[p]] = (sbyte)(-1 * p - 1);
                                }
                            }
                        }
                        // The last player's state going from 4 to below 4 means the final penguin has
                        // been placed. Depth restarts at 1 because placement depths no longer
                        // apply to movement.
                        if (gsPlayerStates[treePlacingAndPlayingRoot, treePlayerCount - 1] == 4 && gsPlayerStates[gsChildStates[treePlacingAndPlayingRoot, i], treePlayerCount - 1] < 4)
                            treePlacingAndPlayingQuality = 1;
                        winningChildState = gsChildStates[treePlacingAndPlayingRoot, i];
                        // Frees every sibling subtree but keeps the chosen child, which becomes
                        // the new root.
                        Recycle(treePlacingAndPlayingRoot, winningChildState);
                        treePlacingAndPlayingRoot = winningChildState;
                        found = true;
                        break;
                    }
                }
            }
            if (treeCleanupRoots != null)
            {
                for (ushort p = 0; p < treeCleanupRoots.Length; p++)
                {
                    if (treeCleanupRoots[p] >= 0)
                    {
                        for (int i = 0; i < gsChildStateCount[treeCleanupRoots[p]]; i++)
                        {
                            if (gsFishCountArray[treeCleanupRoots[p], penguinPosition.Y * treeArrayWidth + penguinPosition.X] != gsFishCountArray[gsChildStates[treeCleanupRoots[p], i], penguinPosition.Y * treeArrayWidth + penguinPosition.X] && gsFishCountArray[treeCleanupRoots[p], destinationFloePosition.Y * treeArrayWidth + destinationFloePosition.X] != gsFishCountArray[gsChildStates[treeCleanupRoots[p], i], destinationFloePosition.Y * treeArrayWidth + destinationFloePosition.X])
                            {
                                winningChildState = gsChildStates[treeCleanupRoots[p], i];
                                Recycle(treeCleanupRoots[p], winningChildState);
                                treeCleanupRoots[p] = winningChildState;
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }
            // If no tree had a matching child, the tree is rebuilt from the live board.
            if (!found)
            {
                PEGame.Debug("AI Notify FAILED! Reinitializing...");
                this.Initialize();
            }
            // A root without children gets a background depth-1 search so its children exist
            // before the next request.
            if (gsChildStateCount[treePlacingAndPlayingRoot] <= 0)
            {
                PEGame.Debug("AI is missing child states! Preparing next Turn...");
                PreparePlacingAndPlayingTurn();
            }
        }

        /// <summary>
        /// Interrupts any running search, waits until its thread has ended, and frees all trees.
        /// </summary>
        public void Reset()
        {
            if (thread != null)
            {
                thread.Interrupt();
                thread.Join();
                thread = null;
                PEGame.Trace("Killed an AI Thread due to a Reset request!");
            }
            Recycle(treePlacingAndPlayingRoot, -1);
            treePlacingAndPlayingRoot = -1;
            if (treeCleanupRoots != null)
            {
                foreach (Int32 ri in treeCleanupRoots)
                    Recycle(ri, -1);
            }
            treeCleanupRoots = null;
        }

        public bool IsCleaningUp(ushort playerIndex)
        {
            return (treeCleanupRoots != null && playerIndex < treeCleanupRoots.Length && treeCleanupRoots[playerIndex] >= 0);
        }

        public bool IsMemoryAllocationDone
        {
            get
            {
                return (this.memoryAllocationThread == null);
            }
        }
        #endregion Public

        #region Thinker
        /// <summary>
        /// Starts a depth-1 search of the main root, which mainly creates its children. It is
        /// skipped if a search is running, if children exist, or if the turning player has no
        /// penguins to place or move (state 0).
        /// </summary>
        private void PreparePlacingAndPlayingTurn()
        {
            if (thread != null)
                return;
            if (treePlacingAndPlayingRoot >= 0 && gsChildStateCount[treePlacingAndPlayingRoot] > 0)
                return;
            if (treePlacingAndPlayingRoot >= 0 && gsPlayerStates[treePlacingAndPlayingRoot, -gsTurningPlayer[treePlacingAndPlayingRoot] - 1] == 0)
                return;
            if (treePlacingAndPlayingRoot < 0)
                Initialize();
            threadTreeRoot = treePlacingAndPlayingRoot;
            threadRequestedQuality = 1;
            threadElapsedMilliseconds = 0;
            thread = new Thread(threadMasterStart);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs iterative deepening on threadTreeRoot. Each pass spreads the root's children over
        /// the slave threads and waits for all their scores. The best child is kept as
        /// threadWinningTurn.
        /// </summary>
        private void MasterThreadFunction()
        {
            try
            {
#if XBOX
                Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
#endif
                Thread.CurrentThread.Name = "PEArtificialIntelligence::MasterThreadFunction()";
                Thread.Sleep(1);
                PEGame.Trace("AI begins to think...");
                threadCurrentQuality = 1;
                // Depth resumes from the last depth reached on the same tree, not from 1.
                if (treePlacingAndPlayingRoot == threadTreeRoot)
                    threadCurrentQuality = treePlacingAndPlayingQuality;
                else
                {
                    for (ushort p = 0; p < treePlayerCount; p++)
                    {
                        if (treeCleanupRoots[p] == threadTreeRoot)
                        {
                            threadCurrentQuality = treeCleanupQualities[p];
                            break;
                        }
                    }
                }
                if (gsChildStateCount[threadTreeRoot] <= 0)
                    CreateChildren(threadTreeRoot);
                // One score per root child, in the same order as gsChildStates. A value of
                // Int16.MinValue marks "not yet scored", which is what the wait loop below polls
                // for.
                threadSlaveResults = new Int16[gsChildStateCount[threadTreeRoot]];
                threadWinningTurn = -1;
                // recyclerEmpty is set by GetGameState when the free list runs dry. Searches poll
                // it to stop early.
                recyclerEmpty = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < threadSlaveResults.Length; i++)
                        threadSlaveResults[i] = Int16.MinValue;
                    for (int i = 0; i < threadSlaveCount; i++)
                    {
                        Thread slaveThread = new Thread(threadSlaveStart);
                        slaveThread.IsBackground = true;
                        slaveThread.Start(i);
                        // Short delay between slave starts.
                        Thread.Sleep(10);
                    }
                    for (int i = 0; i < threadSlaveResults.Length; i++)
                    {
                        while (threadSlaveResults[i] == Int16.MinValue)
                            Thread.Sleep(100);
                    }
                    // A pass cut short by an exhausted pool is not used to pick a move. Depth is
                    // stepped back so the next search asks for less memory.
                    if (!recyclerEmpty)
                    {
                        Int16 highestValue = Int16.MinValue;
                        for (int i = 0; i < threadSlaveResults.Length; i++)
                        {
                            if (threadSlaveResults[i] > highestValue)
                            {
                                highestValue = threadSlaveResults[i];
                                threadWinningTurn = gsChildStates[threadTreeRoot, i];
                            }
                        }
                        // Deepening continues while less than one second has passed and the
                        // requested depth is not yet reached. After 20 seconds the stored depth is
                        // stepped back for the next search.
                        if (threadElapsedMilliseconds < 1000 && threadCurrentQuality < threadRequestedQuality)
                            threadCurrentQuality = (ushort)(threadCurrentQuality + 1);
                        else
                        {
                            if (threadElapsedMilliseconds > 20000)
                                --threadCurrentQuality;
                            break;
                        }
                    }
                    else
                    {
                        --threadCurrentQuality;
                        PEGame.Trace("AI ran out of memory!");
                        break;
                    }
                }
                // The depth reached is saved so the next search of the same tree starts there.
                if (treePlacingAndPlayingRoot == threadTreeRoot)
                    treePlacingAndPlayingQuality = threadCurrentQuality;
                else
                {
                    for (ushort p = 0; p < treePlayerCount; p++)
                    {
                        if (treeCleanupRoots[p] == threadTreeRoot)
                        {
                            treeCleanupQualities[p] = threadCurrentQuality;
                            break;
                        }
                    }
                }
                // No winning child means no search produced a move, so all trees are dropped. The
                // next request rebuilds them from the live board.
                if (threadWinningTurn < 0)
                {
                    Recycle(treePlacingAndPlayingRoot, -1);
                    treePlacingAndPlayingRoot = -1;
                    if (treeCleanupRoots != null)
                    {
                        foreach (Int32 ri in treeCleanupRoots)
                            Recycle(ri, -1);
                    }
                    treeCleanupRoots = null;
                }
                PEGame.Trace("AI has completed thinking.");
                // A null thread is how the public methods know the search has finished.
                thread = null;
            }
            catch (Exception e)
            {
                if (e.GetType() != typeof(ThreadInterruptedException))
                    game.exception = e;
            }
        }

        /// <summary>
        /// Parameter is the slave number, from 0 to threadSlaveCount - 1. The root children are
        /// split into consecutive blocks, with the first (count % slaves) slaves taking one extra.
        /// For example, 7 children over 2 slaves gives indices 0-3 to slave 0 and 4-6 to slave 1.
        /// </summary>
        private void SlaveThreadFunction(object stateInfo)
        {
            try
            {
                if (stateInfo == null || !(stateInfo is int) || (int)stateInfo < 0 || threadSlaveResults == null)
                    throw new Exception("Invalid PEArtificialIntelligence::SlaveThreadFunction call with index " + stateInfo);
                int offset = 0;
                int length = 0, index = 0;
                // Even and odd slaves are pinned to different hardware threads.
#if XBOX
                if ((int)stateInfo % 2 == 0)
                    Thread.CurrentThread.SetProcessorAffinity(new int[] { 1 });
                else
                    Thread.CurrentThread.SetProcessorAffinity(new int[] { 3 });
#endif
                Thread.CurrentThread.Name = "PEArtificialIntelligence::SlaveThreadFunction()";
                Thread.Sleep(1);
                while (index < threadSlaveCount)
                {
                    length = threadSlaveResults.Length / threadSlaveCount;
                    if (threadSlaveResults.Length % threadSlaveCount > index)
                        ++length;
                    if (index >= (int)stateInfo)
                        break;
                    offset += length;
                    ++index;
                }
                for (index = offset; index < offset + length; index++)
                {
                    // Depth is capped at the requested depth even if the stored depth is higher.
                    if (!recyclerEmpty)
                        threadSlaveResults[index] = AlphaBeta(gsChildStates[threadTreeRoot, index], threadCurrentQuality < threadRequestedQuality ? threadCurrentQuality : threadRequestedQuality, Int16.MinValue, Int16.MaxValue);
                    else
                        threadSlaveResults[index] = Int16.MinValue + 1;
                }
            }
            catch (Exception e)
            {
                game.exception = e;
            }
        }

        /// <summary>
        /// Minimax with alpha-beta cutoffs, scored from the point of view of the root's turning
        /// player. The root's player maximises and everyone else minimises. Children are created
        /// lazily, so each visit can enlarge the tree.
        /// </summary>
        private short AlphaBeta(Int32 gameState, ushort depth, short alpha, short beta)
        {
            // Returns a neutral score once the pool is exhausted. The master discards that pass
            // anyway.
            if (recyclerEmpty)
                return 0;
            if (depth != 0 && gsChildStateCount[gameState] <= 0)
                CreateChildren(gameState);
            // A state with no legal move is scored as a leaf even when depth remains.
            if (depth == 0 || gsChildStateCount[gameState] <= 0)
                return GetFavourability(gameState);
            if (gsTurningPlayer[threadTreeRoot] == gsTurningPlayer[gameState])
            {
                for (uint i = 0; i < gsChildStateCount[gameState]; i++)
                {
                    short score = AlphaBeta(gsChildStates[gameState, i], (ushort)(depth - 1), alpha, beta);
                    if (score > alpha)
                        alpha = score;
                    if (alpha >= beta)
                        return alpha;
                }
                return alpha;
            }
            else
            {
                for (uint i = 0; i < gsChildStateCount[gameState]; i++)
                {
                    short score = AlphaBeta(gsChildStates[gameState, i], (ushort)(depth - 1), alpha, beta);
                    if (score < beta)
                        beta = score;
                    if (alpha >= beta)
                        return beta;
                }
                return beta;
            }
        }

        /// <summary>
        /// Fills gsChildStates with one new state per legal action of the turning player. With
        /// state 3 or below, this means moving penguins. Above 3, it means placing a penguin. If
        /// the pool runs out, every child created so far is freed and the count is left at 0.
        /// </summary>
        private void CreateChildren(Int32 gameState)
        {
            if (gsChildStateCount[gameState] > 0)
                return;
            Thread.Sleep(0);
            // The count is written as each child is added, so other threads can see a partly built
            // list.
            gsChildStateCount[gameState] = 0;
            if (gsPlayerStates[gameState, -gsTurningPlayer[gameState] - 1] > 0)
            {
                for (ushort i = 0; i < treeArrayHeight; i++)
                {
                    for (ushort j = 0; j < treeArrayWidth; j++)
                    {
                        // Only penguins whose standing-alone status is at most 3 - state may move.
                        // At state 3 only contested penguins (tens digit 0, value of at least -10)
                        // move. At state 1, penguins with status up to 2 qualify (value of at
                        // least -30).
                        if (gsPlayerStates[gameState, -gsTurningPlayer[gameState] - 1] <= 3)
                        {
                            // C# remainder keeps the sign, so -12 % 10 is -2, which equals the
                            // encoded turning player for index 1.
                            if (gsFishCountArray[gameState, i * treeArrayWidth + j] % 10 == gsTurningPlayer[gameState] && gsFishCountArray[gameState, i * treeArrayWidth + j] >= -40 + 10 * gsPlayerStates[gameState, -gsTurningPlayer[gameState] - 1])
                            {
                                for (ushort k = 0; k < 6; k++)
                                {
                                    ushort tempX = j, tempY = i;
                                    short cellValue = 0;
                                    // A move slides in one of six hex directions and can stop on
                                    // any floe with fish. It ends at the first edge, water or
                                    // penguin.
                                    while (this.MovePosition(ref tempX, ref tempY, k) && (cellValue = gsFishCountArray[gameState, tempY * treeArrayWidth + tempX]) > 0)//destination cell must not be empty
                                    {
                                        Int32 childState;
                                        gsChildStates[gameState, gsChildStateCount[gameState]] = (childState = GetGameState(gameState));
                                        if (childState < 0)
                                        {
                                            while (gsChildStateCount[gameState] > 0)
                                                Recycle(gsChildStates[gameState, --gsChildStateCount[gameState]], -1);
                                            return;
                                        }
                                        // The mover scores the fish on the destination floe, and
                                        // the vacated floe becomes water.
                                        gsScores[childState, -gsTurningPlayer[gameState] - 1] += (ushort)cellValue;
                                        gsFishCountArray[childState, tempY * treeArrayWidth + tempX] = gsFishCountArray[childState, i * treeArrayWidth + j];
                                        gsFishCountArray[childState, i * treeArrayWidth + j] = 0;
                                        UpdateStandingAloneStatus(childState);
                                        UpdatePlayerStates(childState);
                                        // Play passes on only when the mover was contested. A
                                        // player in the standing-alone phase keeps the turn.
                                        if (gsPlayerStates[gameState, -gsTurningPlayer[gameState] - 1] == 3)
                                        {
                                            for (ushort l = 0; l <= treePlayerCount; l++)
                                            {
                                                // Cycles the encoded player: (t % n) - 1 turns -1
                                                // into -2 and -n into -1. Players with state 3 or
                                                // more (contested or still placing) are the ones
                                                // given the turn. The loop is bounded at n + 1
                                                // steps.
                                                gsTurningPlayer[childState] = (sbyte)((gsTurningPlayer[childState] % treePlayerCount) - 1);
                                                if (gsPlayerStates[childState, -gsTurningPlayer[childState] - 1] >= 3)
                                                    break;
                                            }
                                        }
                                        ++gsChildStateCount[gameState];
                                    }
                                }
                            }
                        }
                        else if (gsFishCountArray[gameState, i * treeArrayWidth + j] == 1)
                        {
                            Int32 childState;
                            gsChildStates[gameState, gsChildStateCount[gameState]] = (childState = GetGameState(gameState));
                            if (childState < 0)
                            {
                                while (gsChildStateCount[gameState] > 0)
                                    Recycle(gsChildStates[gameState, --gsChildStateCount[gameState]], -1);
                                return;
                            }
                            gsScores[childState, -gsTurningPlayer[gameState] - 1] += (ushort)gsFishCountArray[gameState, i * treeArrayWidth + j];
                            gsFishCountArray[childState, i * treeArrayWidth + j] = gsTurningPlayer[gameState];
                            UpdateStandingAloneStatus(childState);
                            --gsPlayerStates[childState, -gsTurningPlayer[gameState] - 1];
                            UpdatePlayerStates(childState);
                            for (ushort k = 0; k <= treePlayerCount; k++)
                            {
                                gsTurningPlayer[childState] = (sbyte)((gsTurningPlayer[childState] % treePlayerCount) - 1);
                                if (gsPlayerStates[childState, -gsTurningPlayer[childState] - 1] >= 3)
                                    break;
                            }
                            ++gsChildStateCount[gameState];
                        }
                    }
                }
            }
            Thread.Sleep(0);
        }

        /// <summary>
        /// Recomputes each movement-phase player state from the best status among their penguins. 3
        /// means some penguin is contested (tens digit 0). 2 means the best penguin only shares ice
        /// with its own team (tens digit 1). 1 means the best penguin is alone (tens digit 2). 0
        /// means no penguin is left that needs to move. States above 3 (placing) are left
        /// unchanged.
        /// </summary>
        private void UpdatePlayerStates(Int32 gameState)
        {
            for (ushort i = 0; i < treePlayerCount; i++)
            {
                if (gsPlayerStates[gameState, i] <= 3)
                    gsPlayerStates[gameState, i] = 0;
            }
            for (ushort i = 0; i < treeArrayWidth * treeArrayHeight; i++)
            {
                if (gsFishCountArray[gameState, i] < 0)
                {
                    // For example, -21 gives playerIndex (21 % 10) - 1 = 0, and -21 / 10 = -2 in
                    // C#, which sets the state to 1.
                    int playerIndex = (-gsFishCountArray[gameState, i] % 10) - 1;
                    if (gsPlayerStates[gameState, playerIndex] < 3)
                    {
                        if (gsPlayerStates[gameState, playerIndex] < 1 && gsFishCountArray[gameState, i] / 10 > -3)
                            gsPlayerStates[gameState, playerIndex] = 1;
                        if (gsPlayerStates[gameState, playerIndex] < 2 && gsFishCountArray[gameState, i] / 10 > -2)
                            gsPlayerStates[gameState, playerIndex] = 2;
                        if (gsPlayerStates[gameState, playerIndex] < 3 && gsFishCountArray[gameState, i] / 10 > -1)
                            gsPlayerStates[gameState, playerIndex] = 3;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the tens digit of each penguin from IsStandingAlone. Penguins already at status
        /// 3 (below -30) are never re-examined.
        /// </summary>
        private void UpdateStandingAloneStatus(Int32 gameState)
        {
            for (ushort p = 0; p < treeArrayWidth * treeArrayHeight; p++)
            {
                if (gsFishCountArray[gameState, p] < 0 && gsFishCountArray[gameState, p] >= -30)
                    gsFishCountArray[gameState, p] = (sbyte)((gsFishCountArray[gameState, p] % 10) - IsStandingAlone(gameState, (ushort)(p % treeArrayWidth), (ushort)(p / treeArrayWidth)) * 10);
            }
        }

        /// <summary>
        /// Works on a pooled copy because the flood fill overwrites visited cells.
        /// </summary>
        private ushort IsStandingAlone(Int32 gameState, ushort x, ushort y)//-1 -> -50 is impossible, ignores values 'placed' to the 'mostlower'(bigger y!) and 'mostright'(bigger x!) cell
        {
            ushort returnValue;
            sbyte[] fishCountArray = GetFishCountArray();
            Buffer.BlockCopy(gsFishCountArray, gameState * 10 * 10, fishCountArray, 0, this.treeArrayWidth * this.treeArrayHeight);
            returnValue = IsStandingAlone(fishCountArray, x, y, 0);
            Recycle(fishCountArray);
            return returnValue;
        }

        /// <summary>
        /// Flood fill over fish floes reachable from the penguin at x, y. It returns 0 if the area
        /// touches another player's penguin, 1 if it touches only the same player's penguins, and 2
        /// if no other penguin is reachable. The first call has playerIndex 0 and takes the player
        /// from the cell, and it returns 3 when the penguin has no fish floe next to it.
        /// </summary>
        private ushort IsStandingAlone(sbyte[] fishCountArray, ushort x, ushort y, sbyte playerIndex)
        {
            ushort returnValue = 2;
            ushort tempX, tempY, tempReturnValue;
            bool initial = false, slavePenguinFound = true;
            if (playerIndex == 0)
            {
                initial = true;
                playerIndex = (sbyte)(fishCountArray[y * treeArrayWidth + x] % 10);
            }
            // Marking the cell as water stops the fill from visiting it again.
            fishCountArray[y * treeArrayWidth + x] = 0;
            for (ushort i = 0; i < 6; i++)
            {
                tempX = x;
                tempY = y;
                if (MovePosition(ref tempX, ref tempY, i))
                {
                    if (initial && fishCountArray[tempY * treeArrayWidth + tempX] > 0)
                        slavePenguinFound = false;
                    if (!initial && fishCountArray[tempY * treeArrayWidth + tempX] < 0)//the first one is owned

                    {
                        if (fishCountArray[tempY * treeArrayWidth + tempX] % 10 != playerIndex)
                        {
                            returnValue = 0;
                            break;
                        }
                        else
                            returnValue = 1;
                    }
                    if (fishCountArray[tempY * treeArrayWidth + tempX] > 0)//the next few are not owned

                    {
                        tempReturnValue = IsStandingAlone(fishCountArray, tempX, tempY, playerIndex);
                        if (tempReturnValue == 0)
                        {
                            returnValue = 0;
                            break;
                        }
                        if (tempReturnValue < returnValue)
                            returnValue = tempReturnValue;
                    }
                }
            }
            if (returnValue != 0 && initial && slavePenguinFound)
                returnValue = 3;//though it is not always guaranteed that 3 is properly recognized
            return returnValue;
        }

        /// <summary>
        /// Pooled-copy wrapper around the flood fill below. The copy is needed because the fill
        /// zeroes what it visits.
        /// </summary>
        private ushort GetOwnedFloeScore(Int32 gameState, ushort x, ushort y)
        {
            ushort returnValue;
            byte friendlyPenguinsCounter = 0;
            sbyte[] fishCountArray = GetFishCountArray();
            Buffer.BlockCopy(gsFishCountArray, gameState * 10 * 10, fishCountArray, 0, this.treeArrayWidth * this.treeArrayHeight);
            returnValue = GetOwnedFloeScore(fishCountArray, x, y, 0, ref friendlyPenguinsCounter);
            Recycle(fishCountArray);
            return returnValue;
        }

        /// <summary>
        /// Adds up the fish in the area reachable from a penguin. Any opposing penguin touching the
        /// area gives 0. At the top level, the largest neighbouring area is divided among the
        /// penguin and the friendly penguins met. For example, 12 fish shared with one friendly
        /// penguin gives 12 / 2 = 6.
        /// </summary>
        private ushort GetOwnedFloeScore(sbyte[] fishCountArray, ushort x, ushort y, sbyte playerIndex, ref byte friendlyPenguinsCounter)
        {
            ushort returnValue = 0;
            ushort tempX, tempY, tempReturnValue;
            bool initial = false;
            if (playerIndex == 0)
            {
                initial = true;
                playerIndex = (sbyte)(fishCountArray[y * treeArrayWidth + x] % 10);
            }
            else
                returnValue += (ushort)(fishCountArray[y * treeArrayWidth + x]);
            fishCountArray[y * treeArrayWidth + x] = 0;
            for (ushort i = 0; i < 6; i++)
            {
                tempX = x;
                tempY = y;
                if (MovePosition(ref tempX, ref tempY, i))
                {
                    if (!initial && fishCountArray[tempY * treeArrayWidth + tempX] < 0)
                    {
                        if (fishCountArray[tempY * treeArrayWidth + tempX] % 10 != playerIndex)
                            return 0;
                        ++friendlyPenguinsCounter;
                        // A friendly penguin is counted once and then removed, so it is not
                        // counted again along another path.
                        fishCountArray[tempY * treeArrayWidth + tempX] = 0;
                    }
                    if (fishCountArray[tempY * treeArrayWidth + tempX] > 0)
                    {
                        tempReturnValue = GetOwnedFloeScore(fishCountArray, tempX, tempY, playerIndex, ref friendlyPenguinsCounter);
                        if (initial)
                        {
                            if (tempReturnValue > returnValue)
                                returnValue = tempReturnValue;
                        }
                        else
                        {
                            if (tempReturnValue == 0)
                                return 0;
                            returnValue += tempReturnValue;
                        }
                    }
                }
            }
            if (initial)
                return (ushort)(returnValue / (friendlyPenguinsCounter + 1));
            return returnValue;
        }

        /// <summary>
        /// Leaf evaluation for the root's turning player, chosen by that player's state at the
        /// root. With 2 or less, it is their own score. With 3, it is their own score minus the
        /// others' scores, plus or minus the fish each penguin can claim. Otherwise (placing), it
        /// is the best single floe visible in each of six directions from each of their penguins.
        /// </summary>
        private short GetFavourability(Int32 gameState)
        {
            ushort tempX, tempY;
            short returnValue = 0;
            byte tempReturnValue = 0;
            if (gsPlayerStates[threadTreeRoot, -gsTurningPlayer[threadTreeRoot] - 1] <= 2)
                returnValue = (short)(gsScores[gameState, -gsTurningPlayer[threadTreeRoot] - 1]);
            else if (gsPlayerStates[threadTreeRoot, -gsTurningPlayer[threadTreeRoot] - 1] == 3)
            {
                for (ushort i = 0; i < treePlayerCount; i++)
                {
                    if (i == -gsTurningPlayer[threadTreeRoot] - 1)
                        returnValue += (short)(gsScores[gameState, i]);
                    else
                        returnValue -= (short)(gsScores[gameState, i]);
                }
                for (ushort x = 0; x < treeArrayWidth; x++)
                {
                    for (ushort y = 0; y < treeArrayHeight; y++)
                    {
                        // Here x is the row and y the column, so GetOwnedFloeScore receives them
                        // swapped back into column, row order.
                        if (gsFishCountArray[gameState, x * treeArrayWidth + y] < 0)
                        {
                            if (gsFishCountArray[gameState, x * treeArrayWidth + y] % 10 == gsTurningPlayer[threadTreeRoot])
                                returnValue += (short)GetOwnedFloeScore(gameState, y, x);
                            else
                                returnValue -= (short)GetOwnedFloeScore(gameState, y, x);
                        }
                    }
                }
            }
            else
            {
                for (ushort x = 0; x < treeArrayWidth; x++)
                {
                    for (ushort y = 0; y < treeArrayHeight; y++)
                    {
                        if (gsFishCountArray[gameState, x * treeArrayWidth + y] % 10 == gsTurningPlayer[threadTreeRoot])
                        {
                            for (ushort i = 0; i < 6; i++)
                            {
                                tempReturnValue = 0;
                                tempX = y;
                                tempY = x;
                                // Only floes with more than one fish count along a line of sight.
                                while (this.MovePosition(ref tempX, ref tempY, i) && gsFishCountArray[gameState, tempY * treeArrayWidth + tempX] > 1)
                                {
                                    if (gsFishCountArray[gameState, tempY * treeArrayWidth + tempX] > tempReturnValue)
                                        tempReturnValue = (byte)gsFishCountArray[gameState, tempY * treeArrayWidth + tempX];
                                }
                                returnValue += tempReturnValue;
                            }
                        }
                    }
                }
            }
            return returnValue;
        }
        #endregion Thinker

        #region Element
        /// <summary>
        /// Hex grid stored as offset rows. Whether a row is shifted depends on its parity relative
        /// to the height's parity, so the diagonal steps change x only on alternate rows.
        /// </summary>
        private bool MovePosition(ref ushort x, ref ushort y, ushort direction)//returns false if the new position is out of bounds, doesn't change the position if false is returned
        {
            switch (direction)
            {
                case 0://right
                    if (x >= treeArrayWidth - 1)
                        return false;
                    ++x;
                    break;
                case 1://upper right
                    if (y % 2 == treeArrayHeight % 2)
                    {
                        if (y <= 0)
                            return false;
                        --y;
                    }
                    else
                    {
                        if (y <= 0 || x >= treeArrayWidth - 1)
                            return false;
                        --y;
                        ++x;
                    }
                    break;
                case 2://lower right
                    if (y % 2 == treeArrayHeight % 2)
                    {
                        if (y >= treeArrayHeight - 1)
                            return false;
                        ++y;
                    }
                    else
                    {
                        if (y >= treeArrayHeight - 1 || x >= treeArrayWidth - 1)
                            return false;
                        ++y;
                        ++x;
                    }
                    break;
                case 3://left
                    if (x <= 0)
                        return false;
                    --x;
                    break;
                case 4://upper left
                    if (y % 2 == treeArrayHeight % 2)
                    {
                        if (y <= 0 || x <= 0)
                            return false;
                        --y;
                        --x;
                    }
                    else
                    {
                        if (y <= 0)
                            return false;
                        --y;
                    }
                    break;
                case 5://lower left
                    if (y % 2 == treeArrayHeight % 2)
                    {
                        if (y >= treeArrayHeight - 1 || x <= 0)
                            return false;
                        ++y;
                        --x;
                    }
                    else
                    {
                        if (y >= treeArrayHeight - 1)
                            return false;
                        ++y;
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Takes a scratch board from the shared pool under its lock, or allocates a new one when
        /// the pool is empty.
        /// </summary>
        private static sbyte[] GetFishCountArray()
        {
            sbyte[] returnValue = null;
            lock (recyclerFishCountArray)
            {
                if (recyclerFishCountArray.Count > 0)
                {
                    returnValue = recyclerFishCountArray[recyclerFishCountArray.Count - 1];
                    recyclerFishCountArray.RemoveAt(recyclerFishCountArray.Count - 1);
                }
            }
            if (returnValue == null)
                returnValue = new sbyte[10 * 10];
            return returnValue;
        }

        private static void Recycle(sbyte[] array)
        {
            if (array == null)
                return;
            lock (recyclerFishCountArray)
            {
                recyclerFishCountArray.Add(array);
            }
        }

        /// <summary>
        /// Takes a free state index and, when template is 0 or more, copies the template's board,
        /// scores, player states and turning player into it. Child lists are not copied. An empty
        /// free list returns -1 and raises recyclerEmpty for the search threads.
        /// </summary>
        private Int32 GetGameState(Int32 template)
        {
            Int32 returnValue = -1;
            lock (recyclerGameState)
            {
                if (this.recyclerGameState.Count > 0)
                {
                    returnValue = this.recyclerGameState[this.recyclerGameState.Count - 1];
                    this.recyclerGameState.RemoveAt(this.recyclerGameState.Count - 1);
                }
            }
            if (returnValue >= 0)
            {
                if (template >= 0)
                {
                    Buffer.BlockCopy(this.gsFishCountArray, template * 10 * 10, this.gsFishCountArray, returnValue * 10 * 10, this.treeArrayWidth * this.treeArrayHeight);
                    Buffer.BlockCopy(this.gsScores, template * 4 * 2, this.gsScores, returnValue * 4 * 2, this.treePlayerCount * 2);
                    Buffer.BlockCopy(this.gsPlayerStates, template * 4, this.gsPlayerStates, returnValue * 4, this.treePlayerCount);
                    this.gsTurningPlayer[returnValue] = this.gsTurningPlayer[template];
                }
            }
            else
                recyclerEmpty = true;
            return returnValue;
        }

        /// <summary>
        /// Returns a state and its whole subtree to the free list. Anything with children is freed
        /// on a separate thread so the caller does not wait. ignoredChild is unlinked first so that
        /// subtree survives and can become a new root.
        /// </summary>
        private void Recycle(Int32 gameState, Int32 ignoredChild)
        {
            if (gameState < 0)
                return;
            if (this.gsChildStateCount[gameState] > 0)
            {
                if (ignoredChild >= 0)
                {
                    for (int i = 0; i < this.gsChildStateCount[gameState]; i++)
                    {
                        if (this.gsChildStates[gameState, i] == ignoredChild)
                        {
                            this.gsChildStates[gameState, i] = -1;//overwrite so that this stateelement is not passed to Recycle again during RecycleThread operation (which potentially causes false @recycler)
                            break;
                        }
                    }
                }
                Thread slaveThread = new Thread(this.recyclerGameStateThreadStart);
                slaveThread.IsBackground = true;
                slaveThread.Start(gameState);
            }
            else
            {
                lock (this.recyclerGameState)
                {
                    this.recyclerGameState.Add(gameState);
                }
            }
        }

        /// <summary>
        /// Thread entry for freeing a subtree. The parameter is the state index.
        /// </summary>
        private void RecycleGameStateThreadFunction(object stateInfo)
        {
            if (stateInfo == null || !(stateInfo is Int32))
                throw new Exception("Invalid PEArtificialIntelligence::RecycleGameStateThreadFunction call!");
#if XBOX
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
#endif
            Thread.CurrentThread.Name = "PEArtificialIntelligence::RecycleGameStateThreadFunction()";
            Thread.Sleep(1);
            RecycleInstantly((Int32)stateInfo);
        }

        /// <summary>
        /// Depth-first: children are freed before the parent is added to the free list. Entries set
        /// to -1 are skipped through the negative check.
        /// </summary>
        private void RecycleInstantly(Int32 gameState)
        {
            if (gameState < 0)
                return;
            for (int i = 0; i < this.gsChildStateCount[gameState]; i++)
                RecycleInstantly(this.gsChildStates[gameState, i]);
            // Zeroing the count means a reused index starts with no children.
            this.gsChildStateCount[gameState] = 0;
            lock (this.recyclerGameState)
            {
                this.recyclerGameState.Add(gameState);
            }
            Thread.Sleep(0);
        }
        #endregion Element
    }
}
