/*
 * Creates one player per slot, all sharing the same board metadata, and exposes them by index.
 * initEngine starts every player's initialisation and runs the callback once the last one reports
 * back. Two static helpers hand work to a background task or to the main thread.
 */
using System;
using System.Collections.Concurrent;
using WSA.util;
using NativeComm.util;

namespace BubbleEngine
{
    public class EngineManager
    {
        private GamePlayerInternal[] players;
        private bool engineInited = false;
        
        private readonly GameBoardMeta boardMeta;

        public EngineManager(GameBoardMeta boardMeta, int numPlayers = 2)
        {
            this.boardMeta = boardMeta;

            players = new GamePlayerInternal[numPlayers];

            for (int i = 0; i < numPlayers; i++)
            {
                players[i] = new GamePlayerInternal(boardMeta);
            }
        }

        public int getSeed() {
            return boardMeta.seed;
        }

        public GamePlayer getPlayer(int player)
        {
            return players[player];
        }
        
        public void initEngine(Action cb)
        {
            // The counter lives in an array so every lambda increments the same shared values.
            // With zero players no player calls back, so cb never runs.
            int[] cnt = {0, players.Length}; //current, expected
            foreach (GamePlayerInternal pl in players)
            {
                pl.initPlayer(()=>{
                   cnt[0] ++;
                   if (cnt[0] == cnt[1]) {
                       engineInited = true;
                       cb();
                   }
                });
            }

        }

        public static void runInBGThread(Action a)
        {        
            BGTask.Run(a);
        }

        public static void runInMainThread(Action a)
        {
            ThreadBehaviour.run(a);
        }
    }
}
