/*
 * Records one step of board change: deleted, moved, transformed, powered and power-activated
 * objects, plus an optional shuffled board. Each list is created on its first add, so each getter
 * returns null until its add method has run. Scoring comes from the deleted list. Blue, Green, Red
 * and Yellow objects are counted per type-and-group key and scored as the square of each count,
 * plus a bonus equal to the number of groups when there is more than one. White objects give half
 * the square per group. Group counts and point totals are cached on first computation.
 */
using System;
using System.Collections.Generic;

namespace BubbleEngine
{
    public class GameBoardChange
    {
        public readonly GameBoardChangeType type;
        
        private List<GameBoardObject> deleted;
        private List<GameBoardChangeMoveData> moved;
        private List<GameBoardChangeTransformData> transformed;
        private List<GameBoardChangePoweredData> powered;
        private List<GameBoardChangePoweredData> powerActivated;

        private GameBoardObject[] shuffled;

        private int removedValue = 0;
        private int addedValue = 0;

        /// <summary>
        /// Cached count of deleted colored objects per "type|group" key, built by getDeletedGroups
        /// and cleared by removeDeletedObject.
        /// </summary>
        private Dictionary<String, int> deletedGroups; 

        public GameBoardChange(GameBoardChangeType type)
        {
            this.type = type;
        }

        public void addPowered(GameBoardObject powerObj)
        {
            if(powered == null)
            {
                powered = new List<GameBoardChangePoweredData>();
            }
            powered.Add(new GameBoardChangePoweredData(powerObj.getPos(), powerObj));
        }

        public List<GameBoardChangePoweredData> getPowered()
        {
            return powered;
        }

        public List<GameBoardChangePoweredData> getPowerActivated()
        {
            return powerActivated;
        }

        public void addPowerActivated(GameBoardObject obj)
        {
            if (powerActivated == null)
            {
                powerActivated = new List<GameBoardChangePoweredData>();
            }
            powerActivated.Add(new GameBoardChangePoweredData(obj.getPos(), obj));
        }

        public List<GameBoardChangeTransformData> getTransformed()
        {
            return transformed;
        }

        public void addTransformed(GameBoardObject obj)
        {
            if (transformed == null)
            {
                transformed = new List<GameBoardChangeTransformData>();
            }
            transformed.Add(new GameBoardChangeTransformData(obj, obj.getPos()));
        }

        public int getPointsRemoved()
        {
            if(deleted != null)
            {
                // A zero total is treated as not yet computed, so the sum is built once and then
                // reused while it stays nonzero.
                if(removedValue == 0)
                {
                    Dictionary<String, int>.ValueCollection values = getDeletedGroups().Values;
                    int groupsMultiplier = 0;
                    // The bonus applies only when more than one colored group was deleted. Groups
                    // of 3 and 2 give (2+9)+(2+4)=17, while a single group of 3 gives 9.
                    if (values.Count > 1)
                    {
                        groupsMultiplier = values.Count;
                    }
                    foreach (int count in values)
                    {
                        removedValue += groupsMultiplier + getPointsFromGroupCount(count);
                    }
                }
            }
            return removedValue;
        }

        public List<GameBoardChangeGroup> getPointsRemovedByGroups()
        {
            // Uses the same scoring as getPointsRemoved but gives one entry per colored group and
            // is not cached. It expects at least one deleted object, since getDeletedGroups
            // returns null otherwise.
            List<GameBoardChangeGroup> groups = new List<GameBoardChangeGroup>();
            Dictionary<String, int>.ValueCollection values = getDeletedGroups().Values;
            int groupsMultiplier = 0;
            if (values.Count > 1)
            {
                groupsMultiplier = values.Count;
            }
            foreach (int count in values)
            {
                groups.Add(new GameBoardChangeGroup(groupsMultiplier + getPointsFromGroupCount(count)));
            }
            return groups;
        }
        
        public GameBoardObject findFirstObjectFromGroup(String group)
        {
            // Requires addDeleted to have run at least once. Returns the first deleted object, in
            // insertion order, whose type|group key matches, or null if none matches.
            foreach (GameBoardObject dObj in deleted)
            {
                if (getGroupKey(dObj) == group)
                {
                    return dObj;
                }
            }
            return null;
        }

        private String getGroupKey(GameBoardObject obj)
        {
            // The key combines type and group, so the same group number under two colors counts as
            // two separate groups.
            return String.Format("{0}|{1}", obj.type, obj.getGroup());
        }

        public Dictionary<String, int> getDeletedGroups()
        {
            if (deleted == null)
            {
                return null;
            }
            if (deletedGroups == null)
            {
                deletedGroups = new Dictionary<String, int>();
                foreach (GameBoardObject obj in deleted)
                {
                    if (obj.type == GameBoardObjectType.Blue || obj.type == GameBoardObjectType.Green || obj.type == GameBoardObjectType.Red || obj.type == GameBoardObjectType.Yellow)
                    {
                        String key = getGroupKey(obj);
                        int count;
                        // TryGetValue leaves count at 0 for a new key, so the first object of a
                        // group stores 1.
                        deletedGroups.TryGetValue(key, out count);
                        count++;
                        deletedGroups[key] = count;
                    }
                }
            }
            return deletedGroups;
        }

        public void removeDeletedObject(GameBoardObject obj)
        {
            if(deleted != null)
            {
                deleted.Remove(obj);
                // Drops the cached group counts so the next getDeletedGroups call rebuilds them
                // from the shortened list.
                deletedGroups = null;
            }
        }

        private int getPointsFromGroupCount(int count)
        {
            return Convert.ToInt32(Math.Pow(count, 2));
        }

        private int getPointsFromGroupCountWhite(int count)
        {
            // Convert.ToInt32 rounds halves to even, so a White group of 3 gives 4.5 → 4, a group
            // of 5 gives 12.5 → 12, and a group of 1 gives 0.
            return Convert.ToInt32(Math.Pow(count, 2) / 2);
        }

        public int getPointsAdded()
        {
            if (deleted != null)
            {
                if (addedValue == 0)
                {
                    Dictionary<int, int> groupsCount = new Dictionary<int, int>();
                    foreach (GameBoardObject obj in deleted)
                    {
                        // Only White objects count here, grouped by their group number alone
                        // without the type.
                        if (obj.type == GameBoardObjectType.White) {
                            int count;
                            groupsCount.TryGetValue(obj.getGroup(), out count);
                            count++;
                            groupsCount[obj.getGroup()] = count;
                        }
                    }
                    foreach (int count in groupsCount.Values)
                    {
                        addedValue += getPointsFromGroupCountWhite(count);
                    }
                }
            }
            return addedValue;
        }

        public List<GameBoardChangeMoveData> getMoved()
        {
            return moved;
        }

        public List<GameBoardObject> getDeleted()
        {
            return deleted;
        }

        public GameBoardObject[] getShuffledBoard()
        {
            return shuffled;
        }

        public void addDeleted(GameBoardObject obj)
        {
            if (deleted == null)
            {
                deleted = new List<GameBoardObject>();
            }
            deleted.Add(obj);
        }

        public void addMoved(GameBoardObject o, int oldPos)
        {
            if(moved == null)
            {
                moved = new List<GameBoardChangeMoveData>();
            }
            // The caller must pass a GameBoardObjectInternal or the cast throws. oldPos is stored
            // on the object before the snapshot is built, so the object also keeps its previous
            // position.
            GameBoardObjectInternal obj = (GameBoardObjectInternal) o;
            obj.oldPos = oldPos;
            moved.Add(new GameBoardChangeMoveData(obj, oldPos, obj.getPos(), obj.getOldRow(), obj.getOldCol(), obj.getRow(), obj.getCol()));
        }

        public void setShuffledBoard(GameBoardObject[] shuffled)
        {
            this.shuffled = shuffled;
        }

        public enum GameBoardChangeType
        {
            Delete, Move, Shuffle, Transform
        }
    }
}
