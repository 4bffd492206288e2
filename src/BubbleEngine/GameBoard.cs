using NativeComm.rand;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BubbleEngine
{
    /// <summary>
    /// Owns a row-major grid of rows*cols cells, where position = row * cols + col and row 0 sits
    /// at the lowest index. Every public mutation happens on the main thread, and the cascades run
    /// on a background thread.
    /// </summary>
    class GameBoard
    {
        private const int SPECIAL_BUBBLES = 6;
        private const int MAX_SPECIAL = 2;

        /// <summary>
        /// Seeded from meta.seed, so the same seed with the same moves yields the same fills and
        /// shuffles.
        /// </summary>
        private MersenneTwister random;

        private GameBoardObjectInternal[] board;
        private GameBoardMeta meta;

        private bool replaceStarted;
        private bool inCommit;
        private List<byte> changedPosReg = new List<byte>();

        private Action<List<byte>> movesListener;
        private Action<GameBoardChangeSet> changedListener;

        /// <summary>
        /// Cells listed in meta.filled get Filled objects here, and fillBoard leaves them alone
        /// because it only fills null cells. A repeated index just replaces the same cell.
        /// </summary>
        public GameBoard(GameBoardMeta meta)
        {
            this.meta = meta;
            random = new MersenneTwister(meta.seed);

            int count = meta.rows * meta.cols;
            board = new GameBoardObjectInternal[count];

            foreach (int index in meta.filled) {
                board[index] = new GameBoardObjectInternal(this, GameBoardObjectType.Filled, index);
            }
        }

        public void setOnGameBoardChangedListener(Action<GameBoardChangeSet> changedListener)
        {
            this.changedListener = changedListener;
        }

        public void setOnMovesListener(Action<List<byte>> movesListener)
        {
            this.movesListener = movesListener;
        }

        /// <summary>
        /// Reports a turn with no board change. The moves listener gets null instead of a list, and
        /// the changed listener gets an empty set. This is only allowed before any successful swap
        /// in the turn.
        /// </summary>
        public void commitEmptyMove()
        {
            if (replaceStarted) {
                throw new Exception("Changes already started. Must do normal commit.");
            }
            movesListener?.Invoke(null);
            changedListener?.Invoke(new GameBoardChangeSet());
        }

        /// <summary>
        /// Ends a turn that changePos started. Clearing replaceStarted before the background work
        /// begins means a second commit throws instead of running twice.
        /// </summary>
        public void commitChanges(Action<GameBoardChangeSet> cb)
        {
            if (!replaceStarted) {
                throw new Exception("changePos() not called");
            }

            replaceStarted = false;

            EngineManager.runInBGThread(() => commitChangesInternal(cb));
        }

        /// <summary>
        /// Runs on the background thread. Clears and refills repeatedly until the board is stable,
        /// then reshuffles if needed, and delivers one change set for the whole turn.
        /// </summary>
        private void commitChangesInternal(Action<GameBoardChangeSet> cb)
        {
            // GameBoardChangeSet contains complete information about all changes
            // thar weve done during this cycle of changes. It first tries to
            // Destroy common groups of three or more objects, moves other (above)
            // to their new position and create new random objects at "empty" places
            GameBoardChangeSet set = new GameBoardChangeSet();

            // Its time to destroy common groups of three or more objects
            while (true) {
                // Ordinary runs are resolved first, and moveAndCreate refills the board after each
                // pass. A special's power is only released after no runs remain, and the loop
                // stops when neither step changes anything.
                if (seekAndDestroy(set)) {
                    // It will move above objects to their new positions
                    // to replace the old ones, which are destroyed
                    // and it will create new ones at "empty" places
                    moveAndCreate(set);
                } else if (!tryTransform(set)) { // Or try to destroy special objects' characteristics
                    break;
                }
            }

            // Lets check if we have any possible moves left
            bool shuffled = false;
            // The loop runs until at least one move exists and no run of three is already on the
            // board. A layout with no moves, or with a ready-made run, gets reshuffled again.
            while (!hasMoves() || hasDirectMoves()) {
                shuffleBoard();
                shuffled = true;
            }

            // shuffleBoard() is called when no moves are possible
            // or when some moves might cause a "reboniscence"
            if (shuffled) {
                // Create a new game change object with defined type
                GameBoardChange change = new GameBoardChange(
                    GameBoardChange.GameBoardChangeType.Shuffle);

                // Also add complete game board for clients to
                // reset objects and game board for further changes
                change.setShuffledBoard(getBoardObjects());

                // Add this change to set of changes for client to
                // animate and finish this commit
                set.addChange(change);
            }

            // End of change cycle. Invoke callback in main thread
            // This will allow us to forward changes to UI Thread

            EngineManager.runInMainThread(() => {
                // Listener exceptions are caught and logged here so a failing callback cannot
                // break the main-thread dispatcher.
                try {

                    // The listener receives the live list and it is cleared right after. A
                    // listener must copy the positions if it needs them later.
                    movesListener?.Invoke(changedPosReg);
                    changedPosReg.Clear();

                    // Make this game board variable true to recognize new cycle of changes
                    inCommit = false;

                    // The callback given to commitChanges runs before the general changed
                    // listener, and both receive the same set object.
                    cb(set);
                    changedListener?.Invoke(set);


                } catch(Exception ex) {
                    Debug.Log("Scheisse ex: " + ex);
                }
            });
        }

        /// <summary>
        /// Releases at most one active special per call, and the caller loops until this returns
        /// false. powerWasActivated is set before the line search so the same object is never
        /// handled twice.
        /// </summary>
        private bool tryTransform(GameBoardChangeSet set)
        {
            foreach (GameBoardObjectInternal obj in board) {
                if (obj.isPowerActive() && !obj.powerWasActivated) {
                    // Special case detected. Now we will change all connected objects to the
                    // same type as this. And for each connected special object we will
                    // activate its power.
                    GameBoardChange change = new GameBoardChange(GameBoardChange.GameBoardChangeType.Transform);
                    // The power sets how far each of the four arms reaches. For example, power 2
                    // converts at most two cells in each direction.
                    int power = obj.getPower();
                    // Setting this flag makes seekAndDestroy delete the special on its next pass.
                    obj.powerWasActivated = true;
                    change.addTransformed(obj);

                    // First search in column to Next
                    GameBoardObjectInternal found = getNextColObject(obj.getPos());
                    int iCount = 0;
                    // Each arm stops at the board edge, after power cells, or at another special.
                    // That special is only activated here and is released by a later tryTransform
                    // pass.
                    while (transformObj(found, obj.type, power, iCount, change)) {
                        // If powered we already activated its power and break everything.
                        iCount++;
                        found = getNextColObject(found.getPos());
                    }

                    // Second search in column to Previous
                    found = getPrevColObject(obj.getPos());
                    iCount = 0;
                    while (transformObj(found, obj.type, power, iCount, change)) {
                        // If powered we already activated its power and break everything.
                        iCount++;
                        found = getPrevColObject(found.getPos());
                    }
                    // Third search in row to Previous
                    found = getPrevRowObject(obj.getPos());
                    iCount = 0;
                    while (transformObj(found, obj.type, power, iCount, change)) {
                        // If powered we already activated its power and break everything.
                        iCount++;
                        found = getPrevRowObject(found.getPos());
                    }

                    // Fourth search in row to Next
                    found = getNextRowObject(obj.getPos());
                    iCount = 0;
                    while (transformObj(found, obj.type, power, iCount, change)) {
                        // If powered we already activated its power and break everything.
                        iCount++;
                        found = getNextRowObject(found.getPos());
                    }
                    set.addChange(change);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when obj was converted and the arm may go on. It returns false at a
        /// null cell, at the reach limit, or at a special.
        /// </summary>
        private bool transformObj(GameBoardObjectInternal obj, GameBoardObjectType type, 
            int power, int currentPower, GameBoardChange change)
        {
            if (obj != null && currentPower < power)
            {
                // A nested special stops the arm. It is activated and reported, not converted.
                if (obj.isPowered()) {
                    // recursevly powerize all special objects
                    obj.activatePower();
                    change.addPowerActivated(obj);
                    return false;
                } else {
                    // Transform non-special objects only
                    if (obj.type != type) {
                        // Create new object only when types doesn't macth
                        obj = new GameBoardObjectInternal(this, obj, type);
                        // Put new object on its place on board
                        board[obj.getPos()] = obj;
                    }
                    change.addTransformed(obj);
                    // We need to prevent this object from being powerized in group on special objects
                    obj.wasPartOfPowerActivatedGroup = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compacts each column toward row 0 over the deleted cells, then tops up the freed high
        /// rows with random pieces. Every move and every creation goes into one Move change.
        /// </summary>
        private void moveAndCreate(GameBoardChangeSet set)
        {
            GameBoardChange change = new GameBoardChange(GameBoardChange.GameBoardChangeType.Move);
            for (int c = 0; c < meta.cols; ++c) {
                // count is count of steps we need to replace object at position
                // which we will count on every "DELETED" object (with exception at first one)
                // so "NOT DELETED" object needs replacement
                int deleted = 0;
                // mark last position, cause we need it for new objets
                int pos = 0;
                // in the end we need to count position from "col" correctly with row number as offset
                for (int r = 0; r < meta.rows; ++r) {
                    // We are going from top to bottom so first position is 0 and we need to increase it
                    // after each cycle
                    // x = x + 1 * i
                    pos = getPosFromRowCol(r, c);
                    GameBoardObjectInternal obj = board[pos];
                    // If object is going to be deleted we need to count it
                    if (obj.markedForDelete) {
                        // Counts deleted cells seen so far in the column. Each surviving cell
                        // above them drops by this many rows.
                        deleted++;
                    } else if (deleted > 0) {
                        // if deleted count greater than 0 than this object needs movement
                        int movedPos = calculatePrevRowPos(pos, deleted);
                        // In board we need to put object at new position,
                        // and set its position state
                        board[movedPos] = obj;
                        // The survivor's old cell is not cleared. It is either overwritten by a
                        // later survivor or refilled in the loop below.
                        obj.setPos(movedPos);
                        // add it to change object for clients
                        change.addMoved(obj, pos);
                    }
                }
                // start creating new objects at "empty" places
                if (deleted > 0) {
                    // pos is the column's top cell here. Counting deleted down to 0 fills rows
                    // top-1...top-deleted. For example, with 5 rows and 2 deletions, rows 4 and 3
                    // are refilled.
                    while (deleted > 0) {
                        deleted--;
                        int movedPos = calculatePrevRowPos(pos, deleted);
                        GameBoardObjectInternal newObj = new GameBoardObjectInternal
                            (this, getRandomType(), movedPos);
                        board[movedPos] = newObj;
                        // A source of -1 tells the client the object is new and did not come from
                        // another cell.
                        change.addMoved(newObj, -1);
                    }
                }
            }
            set.addChange(change);
            // Recomputes the per-object move flags, because positions changed.
            setPositions();
        }

        private int calculatePrevRowPos(int currentPos, int step)
        {
            // Steps down by step whole rows. For example, with 8 columns, position 20 and step 2
            // give 4.
            return currentPos - meta.cols * step;
        }

        /// <summary>
        /// Marks every horizontal or vertical run of three or more, plus every cell that a finished
        /// transform flagged. Returns true only if something was recorded.
        /// </summary>
        private bool seekAndDestroy(GameBoardChangeSet set)
        {
            GameBoardChange change = null;
            for (int row = 0; row < meta.rows; ++row) {
                for (int col = 0; col < meta.cols; ++col) {
                    // Take position for current row, col
                    int pos = getPosFromRowCol(row, col);
                    // Take object from it this position
                    GameBoardObjectInternal curObject = board[pos];
                    // Non-playable cells never start a run. A run reaching them stops on the type
                    // comparison.
                    if (curObject.isPlayable()) {
                        // Try to find three number of identical objects
                        // First check next objects (right)
                        GameBoardObjectInternal nextObject = getNextColObject(pos);
                        // Runs are found from their leftmost or lowest cell. A longer run is also
                        // picked up again from its inner cells, and addObjectForDelete ignores
                        // those repeats.
                        if (nextObject != null && nextObject.type == curObject.type) {
                            GameBoardObjectInternal nextNextObject = getNextColObject(nextObject.getPos());
                            if (nextNextObject != null && nextNextObject.type == curObject.type) {
                                if (change == null) {
                                    change = new GameBoardChange(GameBoardChange.GameBoardChangeType.Delete);
                                }
                                // We've got three: current, next and nextNEXT objects.
                                // We need to mark them for deletion cause we have too much objects
                                addObjectForDelete(curObject, change);
                                addObjectForDelete(nextObject, change);
                                addObjectForDelete(nextNextObject, change);

                                // Next, next. Ahaahaha!
                                int innerPos = nextNextObject.getPos();
                                while (true) {
                                    GameBoardObjectInternal nextNextNextObject = getNextColObject(innerPos);
                                    if (nextNextNextObject == null || nextNextNextObject.type != curObject.type) {
                                        break;
                                    }
                                    addObjectForDelete(nextNextNextObject, change);
                                    innerPos = nextNextNextObject.getPos();
                                }
                            }
                        }

                        // Now try to find three identical objects
                        // first check objects below
                        GameBoardObjectInternal topObject = getNextRowObject(pos);
                        if (topObject != null && topObject.type == curObject.type) {
                            GameBoardObjectInternal topTopObject = getNextRowObject(topObject.getPos());
                            if (topTopObject != null && topTopObject.type == curObject.type) {
                                if (change == null) {
                                    change = new GameBoardChange(GameBoardChange.GameBoardChangeType.Delete);
                                }
                                // We've got three: current, next and nextNEXT objects.
                                // We need to mark them for deletion cause we have too much objects
                                addObjectForDelete(curObject, change);
                                addObjectForDelete(topObject, change);
                                addObjectForDelete(topTopObject, change);

                                // Next, next
                                int innerPos = topTopObject.getPos();
                                while (true) {
                                    GameBoardObjectInternal topTopTopObject = getNextRowObject(innerPos);
                                    if (topTopTopObject == null || topTopTopObject.type != curObject.type) {
                                        break;
                                    }
                                    addObjectForDelete(topTopTopObject, change);
                                    innerPos = topTopTopObject.getPos();
                                }
                            }
                        }
                    }

                    // Finally, we've searched every row, column for identical objects groups
                    // And its time to destroy them!
                    if (curObject.wasPartOfPowerActivatedGroup || curObject.powerWasActivated) {
                        if (!curObject.markedForDelete) {
                            // We have powered inactive object, which is not marked for deletion
                            // and which was part of some group. And then that group was destroyed.
                            // We need to add them for delete now
                            if (change == null) {
                                change = new GameBoardChange(GameBoardChange.GameBoardChangeType.Delete);
                            }
                            addObjectForDelete(curObject, change);
                        }
                    }
                }
            }

            // Were NOT deleted, cause then change isn't null
            if (change != null) {
                // THIS is where we will define special objects, which will be left
                // in place of deleted objects of common groups of three or more objects
                setDeleteGroups(change);

                // We are going to add special objects only for final groups,
                // on the end of all movements, swaps, groups
                createSpecialObjects(change);

                // Add this change into "set" for client to change its
                // game board state.
                set.addChange(change);

                // Return true, because we have some changes.
                return true;
            }

            return false;
        }

        /// <summary>
        /// A special in a run is activated, not deleted. It survives until tryTransform releases
        /// it. Filled neighbours of every run member are cleared even when the member was already
        /// marked.
        /// </summary>
        private void addObjectForDelete(GameBoardObjectInternal obj, GameBoardChange change)
        {
            if (!obj.markedForDelete) {
                if (obj.isPowered()) {
                    // We shouldn't mark special objects for deletion. We should
                    // trigger their power cause its a special group
                    if (!obj.isPowerActive()) {
                        obj.activatePower();
                        change.addPowerActivated(obj);
                    }
                } else {
                    obj.markedForDelete = true;
                    obj.setHighlighted(true);
                    change.addDeleted(obj);
                }
            }
            // We need to remove all objects around current objects.
            // So if we're having some "filled" objects around we
            // automatically remove it, cause there is a common group of 3 or more objects
            // not only before our filled objects
            removeFilledHorizontal(change, obj);
            removeFilledVertical(change, obj);
        }

        /// <summary>
        /// A group of more than SPECIAL_BUBBLES cells keeps one cell as a special instead of
        /// deleting it. For example, with 6 and a cap of 2: 7 gives power 1, and 9 or more gives
        /// power 2.
        /// </summary>
        private void createSpecialObjects(GameBoardChange change)
        {
            // Method DEPENDS on setDeleteGroups(change) to be called before

            // Lets see our groups
            foreach (KeyValuePair<string,int> _group in change.getDeletedGroups()) {
                
                // Group is "string":"int" (count)
                if (_group.Value > SPECIAL_BUBBLES) {
                    GameBoardObject obj = change.findFirstObjectFromGroup(_group.Key);
                    GameBoardObjectInternal objInt = (GameBoardObjectInternal) obj;
                    // No special is created from a group that contains a transformed or spent
                    // cell. This stops a transform from producing new specials in a chain.
                    if (!hasPowerWasActivatedInGroup(objInt)) {
                        change.removeDeletedObject(obj);
                        // Unmark object for deletion in current change
                        objInt.markedForDelete = false;
                        objInt.setHighlighted(false);
                        // Resetting the group to 0 takes the kept cell out of its group, so later
                        // lookups by group number skip it.
                        objInt.setGroup(0);

                        // Calculate special bubble group
                        int specialPower = _group.Value - SPECIAL_BUBBLES;
                        if (specialPower > MAX_SPECIAL) {
                            specialPower = MAX_SPECIAL;
                        }

                        objInt.setPower(specialPower);
                        change.addPowered(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether obj, or any cell sharing its group number, came from a transform or a
        /// spent power.
        /// </summary>
        private bool hasPowerWasActivatedInGroup(GameBoardObjectInternal obj)
        {
            // Who are these jokers??
            if (obj.powerWasActivated || obj.wasPartOfPowerActivatedGroup) {
                return true;
            }
            int group = obj.getGroup();
            foreach (GameBoardObjectInternal _obj in board) {
                // Group numbers are counted separately per type, so the type must match too.
                if (_obj.getGroup() == group && _obj.type == obj.type) {
                    if (_obj.powerWasActivated || _obj.wasPartOfPowerActivatedGroup) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gives each connected group of marked same-type cells a number. Numbers run 1, 2, 3...
        /// separately for each type, and cells already grouped are skipped.
        /// </summary>
        private void setDeleteGroups(GameBoardChange change)
        {
            Dictionary<GameBoardObjectType, int> grReg = new Dictionary<GameBoardObjectType, int>();
            foreach (GameBoardObjectInternal obj in change.getDeleted()) {
                // Check only marked for deletion objects
                if (obj.getGroup() <= 0 && obj.markedForDelete) {
                    checkGroup(obj, 0, false, false, false, false, grReg);
                }
            }
        }

        private void checkGroup(GameBoardObjectInternal obj, int group, bool skipLeft,
            bool skipRight, bool skipUp, bool skipDown, Dictionary<GameBoardObjectType, int> grReg)
        {
            // A group of 0 starts a new group. It takes the next free number for this type and
            // records it in grReg.
            if (group == 0) {
                grReg.TryGetValue(obj.type, out group);
                group++;
                grReg[obj.type] = group;
            }
            // Specials get no group number, so they can be crossed more than once and do not count
            // toward a group's size.
            if (!obj.isPowered()) {
                obj.setGroup(group);
            }
            if (!skipLeft) {
                // Lets go left
                GameBoardObjectInternal left = getPrevColObject(obj.getPos());
                if (left != null && left.type == obj.type) {
                    if (left.markedForDelete || left.isPowered()) {
                        if (left.getGroup() == 0) {
                            // The skip flag blocks the step straight back to the caller. The
                            // getGroup()==0 check is what prevents cycles in other directions.
                            checkGroup(left, group, false, true, false, false, grReg);
                        }
                    }
                }
            }
            if (!skipRight) {
                // Lets go right
                GameBoardObjectInternal right = getNextColObject(obj.getPos());
                if (right != null && right.type == obj.type) {
                    if (right.markedForDelete || right.isPowered()) {
                        if (right.getGroup() == 0) {
                            checkGroup(right, group, true, false, false, false, grReg);
                        }
                    }
                }
            }
            if (!skipUp) {
                // Lets go up
                GameBoardObjectInternal up = getNextRowObject(obj.getPos());
                if (up != null && up.type == obj.type) {
                    if (up.markedForDelete || up.isPowered()) {
                        if (up.getGroup() == 0) {
                            checkGroup(up, group, false, false, false, true, grReg);
                        }
                    }
                }
            }
            if (!skipDown) {
                // Lets go down
                GameBoardObjectInternal down = getPrevRowObject(obj.getPos());
                if (down != null && down.type == obj.type) {
                    if (down.markedForDelete || down.isPowered()) {
                        if (down.getGroup() == 0) {
                            checkGroup(down, group, false, false, true, false, grReg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A Filled cell is cleared only when it sits next to a cell in a run. It is marked
        /// directly because it can never form a run of its own.
        /// </summary>
        private void removeFilledHorizontal(GameBoardChange change, GameBoardObjectInternal obj)
        {
            GameBoardObjectInternal left = getPrevColObject(obj.getPos());
            if (left != null && !left.markedForDelete && left.type == GameBoardObjectType.Filled) {
                left.markedForDelete = true;
                change.addDeleted(left);
            }

            GameBoardObjectInternal right = getNextColObject(obj.getPos());
            if (right != null && !right.markedForDelete && right.type == GameBoardObjectType.Filled) {
                right.markedForDelete = true;
                change.addDeleted(right);
            }
        }

        private void removeFilledVertical(GameBoardChange change, GameBoardObjectInternal obj)
        {
            GameBoardObjectInternal up = getPrevRowObject(obj.getPos());
            if (up != null && !up.markedForDelete && up.type == GameBoardObjectType.Filled) {
                up.markedForDelete = true;
                change.addDeleted(up);
            }

            GameBoardObjectInternal down = getNextRowObject(obj.getPos());
            if (down != null && !down.markedForDelete && down.type == GameBoardObjectType.Filled) {
                down.markedForDelete = true;
                change.addDeleted(down);
            }
        }

        /// <summary>
        /// Swaps two orthogonal neighbours. The swap is kept when it forms a run of three. A failed
        /// swap is undone, unless a run already started this turn, in which case the swap is kept
        /// and the turn must be committed.
        /// </summary>
        public void changePos(byte currentPos, byte replacePos, out bool success, out bool mustCommit)
        {
            if (inCommit) {
                throw new Exception("Can not make new moves. Must commit.");
            }

            success = false;
            mustCommit = false;

            GameBoardObjectInternal newObject = board[currentPos];
            // Some objects cannot be moved. Filled objects have no "hasMoves" field.
            if (!newObject.hasLeft() && !newObject.hasRight()
                && !newObject.hasUp() && !newObject.hasDown()) {
                // A cell with no direction flags set cannot move. This covers Filled objects and
                // highlighted pieces.
                throw new Exception("Cannot move object at pos " + currentPos + ". Not allowed.");
            }

            bool changed = false;
            GameBoardObjectInternal next = getNextColObject(currentPos);
            // Both cells must allow the swap toward each other, and replacePos must be exactly the
            // adjacent cell.
            if (next != null && newObject.hasRight() && next.hasLeft() && next.getPos() == replacePos) {
                changed = true;
            }
            if (!changed) {
                next = getPrevColObject(currentPos);
                if (next != null && newObject.hasLeft() && next.hasRight() && next.getPos() == replacePos) {
                    changed = true;
                }
            }
            if (!changed) {
                next = getNextRowObject(currentPos);
                if (next != null && newObject.hasUp() && next.hasDown() && next.getPos() == replacePos) {
                    changed = true;
                }
            }
            if (!changed) {
                next = getPrevRowObject(currentPos);
                if (next != null && newObject.hasDown() && next.hasUp() && next.getPos() == replacePos) {
                    changed = true;
                }
            }
            if (!changed) {
                throw new Exception("Can not replace object in positions: " + currentPos + " and " + replacePos);
            }

            // Get object we swap position with
            GameBoardObjectInternal replaceObject = board[replacePos];
            // and swap them on board
            board[currentPos] = replaceObject;
            replaceObject.setPos(currentPos);
            board[replacePos] = newObject;
            newObject.setPos(replacePos);

            bool madeRun = false;
            // All four checks run without stopping early, so every new run gets highlighted, not
            // just the first one found.
            if (highlightHorizontal(newObject)) {
                madeRun = true;
            }
            if (highlightVertical(newObject)) {
                madeRun = true;
            }
            if (highlightHorizontal(replaceObject)) {
                madeRun = true;
            }
            if (highlightVertical(replaceObject)) {
                madeRun = true;
            }
            // if 3 or more object with same type found - replacePos is success
            // and we need to recalculate object surroundings
            // else swaping take back
            if (madeRun) {
                // Highlighted cells lose their move flags after setPositions, so a run that is
                // waiting to clear cannot be swapped again.
                setPositions();
                success = true;

                replaceStarted = true;
                changedPosReg.Add(currentPos);
                changedPosReg.Add(replacePos);
            } else {
                // This swap made no run, but earlier swaps this turn did. The swap stays and is
                // recorded, and inCommit then blocks further moves until commitChanges.
                if (replaceStarted) {
                    changedPosReg.Add(currentPos);
                    changedPosReg.Add(replacePos);
                    success = true;
                    mustCommit = true;
                    inCommit = true;
                    return;
                }

                // A first swap that makes no run is undone, and success stays false.
                board[replacePos] = replaceObject;
                replaceObject.setPos(replacePos);
                board[currentPos] = newObject;
                newObject.setPos(currentPos);
            }
        }

        /// <summary>
        /// Returns true if obj is in a horizontal run of three or more. It highlights the whole run
        /// in both directions and activates any specials in it.
        /// </summary>
        private bool highlightHorizontal(GameBoardObjectInternal obj)
        {
            bool success = false;
            int total = 1;
            // First go next (+1)
            GameBoardObjectInternal _next = getNextColObject(obj.getPos());
            if (_next != null && _next.type == obj.type) {
                total++;
                _next = getNextColObject(_next.getPos());
                if (_next != null && _next.type == obj.type) {
                    total++;
                }
            }
            // The forward count stops at 2 neighbours, so the backward side is counted only as far
            // as needed to reach 3.
            if (total < 3) {
                // Now we go opposite and continue to find three or more
                _next = getPrevColObject(obj.getPos());
                if (_next != null && _next.type == obj.type) {
                    total++;
                    if (total < 3) {
                        _next = getPrevColObject(_next.getPos());
                        if (_next != null && _next.type == obj.type) {
                            total++;
                        }
                    }
                }
            }
            // "if" have to be in separate cycle
            if (total >= 3) {
                // We've found needed object and we need to mark them for highlight
                success = true;
                // Marking happens only after total is final. Marking while counting would
                // highlight pairs that never reach three.
                obj.setHighlighted(true);
                // If this object is powered we should activate its power now
                if (obj.isPowered()) {
                    obj.activatePower();
                }

                // Sequence of "next right" objects with same type
                int innerPos = obj.getPos();
                while (true) {
                    _next = getNextColObject(innerPos);
                    if (_next == null || _next.type != obj.type) {
                        break;
                    }
                    _next.setHighlighted(true);
                    if (_next.isPowered()) {
                        _next.activatePower();
                    }
                    innerPos = _next.getPos();
                }

                // Sequence of "prev left" objects with same type
                innerPos = obj.getPos();
                while (true) {
                    _next = getPrevColObject(innerPos);
                    if (_next == null || _next.type != obj.type) {
                        break;
                    }
                    _next.setHighlighted(true);
                    if (_next.isPowered()) {
                        _next.activatePower();
                    }
                    innerPos = _next.getPos();
                }
            }
            return success;
        }

        private bool highlightVertical(GameBoardObjectInternal obj)
        {
            bool success = false;
            int total = 1;
            // First go next (+1)
            GameBoardObjectInternal _next = getNextRowObject(obj.getPos());
            if (_next != null && _next.type == obj.type) {
                total++;
                _next = getNextRowObject(_next.getPos());
                if (_next != null && _next.type == obj.type) {
                    total++;
                }
            }
            if (total < 3) {
                // Now we go opposite and continue to find three or more
                _next = getPrevRowObject(obj.getPos());
                if (_next != null && _next.type == obj.type) {
                    total++;
                    if (total < 3) {
                        _next = getPrevRowObject(_next.getPos());
                        if (_next != null && _next.type == obj.type) {
                            total++;
                        }
                    }
                }
            }
            // "if" have to be in separate cycle
            if (total >= 3) {
                // We've found needed object and we need to mark them for highlight
                success = true;
                obj.setHighlighted(true);
                // If this object is powered we should activate its power now
                if (obj.isPowered()) {
                    obj.activatePower();
                }

                // Sequence of "next up" objects with same type
                int innerPos = obj.getPos();
                while (true) {
                    _next = getNextRowObject(innerPos);
                    if (_next == null || _next.type != obj.type) {
                        break;
                    }
                    _next.setHighlighted(true);
                    if (_next.isPowered()) {
                        _next.activatePower();
                    }
                    innerPos = _next.getPos();
                }
                // Sequence of "prev down" objects with same type
                innerPos = obj.getPos();
                while (true) {
                    _next = getPrevRowObject(innerPos);
                    if (_next == null || _next.type != obj.type) {
                        break;
                    }
                    _next.setHighlighted(true);
                    if (_next.isPowered()) {
                        _next.activatePower();
                    }
                    innerPos = _next.getPos();
                }
            }
            return success;
        }

        /// <summary>
        /// Builds a new array each call, but it holds the live objects, not copies.
        /// </summary>
        public GameBoardObject[] getBoardObjects()
        {
            GameBoardObject[] objs = new GameBoardObject[board.Length];
            for (int i = 0; i < board.Length; ++i) {
                objs[i] = board[i];
            }
            return objs;
        }

        /// <summary>
        /// Fills the board on the background thread and calls cb on the main thread when the board
        /// is ready.
        /// </summary>
        public void initBoard(Action cb)
        {
            EngineManager.runInBGThread(() => initBoardInternal(cb));
        }

        private void initBoardInternal(Action cb)
        {
            fillBoard();
            checkBoard(); // Check if no moves are possible or make some possible moves on start
            EngineManager.runInMainThread(cb);
        }

        private void checkBoard()
        {
            // Same condition as after a commit: reshuffle until a move exists and no run is
            // already formed.
            while (!(hasMoves() && !hasDirectMoves())) { 
                shuffleBoard();
            }
        }

        /// <summary>
        /// Shuffles the playable, unlocked pieces among their own cells using the seeded random
        /// source. Filled cells stay in place.
        /// </summary>
        private void shuffleBoard()
        {
            List<GameBoardObjectInternal> tempList = new List<GameBoardObjectInternal>(board.Length);
            foreach (GameBoardObjectInternal obj in board) {
                if (obj.isPlayable() && !obj.isLocked()) {
                    tempList.Add(obj);
                }
            }
            for (int i = 0; i < board.Length; ++i) {
                GameBoardObjectInternal obj = board[i];
                if (obj.isPlayable() && !obj.isLocked()) {
                    int tempSize = tempList.Count;
                    GameBoardObjectInternal rndObj;
                    // Each step draws one remaining piece at random. The last piece is placed
                    // without a draw, and the loop ends once it is placed.
                    if (tempSize > 1) {
                        int rndPos = random.Next(0, tempSize);
                        rndObj = tempList[rndPos];
                        tempList.RemoveAt(rndPos);
                    } else {
                        rndObj = tempList[0];
                    }
                    board[i] = rndObj;
                    if (tempSize == 1) {
                        break;
                    }
                }
            }
            if (tempList.Count > 1) {
                throw new Exception("List count is not 1!!! WTF? " + tempList.Count);
            }
            // Shuffled objects still hold their old positions, and setPositions fixes that.
            setPositions();
        }

        /// <summary>
        /// Returns true if three in a row of the same type already exists vertically or
        /// horizontally, meaning the board is not at rest.
        /// </summary>
        private bool hasDirectMoves()
        {
            for (int row = 0; row < meta.rows; ++row) {
                for (int col = 0; col < meta.cols; ++col) {
                    // Take position for current row, col
                    int pos = getPosFromRowCol(row, col);
                    // Take object from it this position
                    GameBoardObjectInternal curObject = board[pos];

                    if (curObject.isPlayable()) {
                        // Try to find two number of identical objects
                        // Check rows, cols--1cols--2, row--1row--2
                        GameBoardObjectInternal nextObject = getNextRowObject(curObject.getPos());
                        if (nextObject != null && nextObject.type == curObject.type) {
                            nextObject = getNextRowObject(nextObject.getPos());
                            if (nextObject != null && nextObject.type == curObject.type) {
                                return true;
                            }
                        }
                        nextObject = getNextColObject(curObject.getPos());
                        if (nextObject != null && nextObject.type == curObject.type) {
                            nextObject = getNextColObject(nextObject.getPos());
                            if (nextObject != null && nextObject.type == curObject.type) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for at least one swap that forms a run of three. Each playable cell is checked as
        /// the start of a vertical and a horizontal window of three cells.
        /// </summary>
        private bool hasMoves()
        {
            for (int row = 0; row < meta.rows; ++row) {
                for (int col = 0; col < meta.cols; ++col) {
                    // Take position for current row, col
                    int pos = getPosFromRowCol(row, col);
                    // Take object from it this position
                    GameBoardObjectInternal curObject = board[pos];

                    if (curObject.isPlayable()) {
                        // Try to find two number of identical objects

                        // ROW part

                        GameBoardObjectInternal nextObject = getNextRowObject(pos);
                        if (nextObject != null && nextObject.isPlayable()) {
                            GameBoardObjectInternal nextNextObject = getNextRowObject(nextObject.getPos());
                            if (nextNextObject != null && nextNextObject.isPlayable()) {
                                // Pattern X?X: the middle cell must be swappable, and a same-type
                                // piece must sit beside it or right after the window.
                                if (nextObject.type != curObject.type) {
                                    if (nextNextObject.type == curObject.type) {
                                        if (!nextObject.isLocked() && !nextObject.isHighlighted()) {
                                            GameBoardObjectInternal rightOrLeft = getPrevColObject(nextObject.getPos());
                                            if (rightOrLeft != null && rightOrLeft.type == curObject.type
                                                && !rightOrLeft.isLocked() && !rightOrLeft.isHighlighted()) {
                                                return true;
                                            }
                                            rightOrLeft = getNextColObject(nextObject.getPos());
                                            if (rightOrLeft != null && rightOrLeft.type == curObject.type
                                                && !rightOrLeft.isLocked() && !rightOrLeft.isHighlighted()) {
                                                return true;
                                            }
                                            GameBoardObjectInternal next = getNextRowObject(nextNextObject.getPos());
                                            if (next != null && next.type == curObject.type
                                                && !curObject.isHighlighted()) {
                                                return true;
                                            }
                                        }
                                    } else {
                                        if (!curObject.isHighlighted() && !curObject.isLocked()) {
                                            GameBoardObjectInternal right = getNextColObject(curObject.getPos());
                                            GameBoardObjectInternal next = getNextColObject(nextObject.getPos());
                                            GameBoardObjectInternal nextNext = getNextColObject(nextNextObject.getPos());
                                            if (next != null && nextNext != null &&
                                                next.type == curObject.type && nextNext.type == curObject.type &&
                                                right != null && right.isPlayable() && !right.isLocked()
                                                && !right.isHighlighted()) {
                                                return true;
                                            }
                                            GameBoardObjectInternal left = getPrevColObject(curObject.getPos());
                                            GameBoardObjectInternal prev = getPrevColObject(nextObject.getPos());
                                            GameBoardObjectInternal prevPrev = getPrevColObject(nextNextObject.getPos());
                                            if (prev != null && prevPrev != null &&
                                                prev.type == curObject.type && prevPrev.type == curObject.type &&
                                                left != null && left.isPlayable() && !left.isLocked()
                                                && !left.isHighlighted()) {
                                                return true;
                                            }
                                        }
                                    }
                                } else {
                                    // Pattern XX?: the cell after the pair must be able to receive
                                    // a same-type piece from beside it or from beyond it.
                                    if (nextNextObject.type != curObject.type && !nextNextObject.isLocked()
                                        && !nextNextObject.isHighlighted()) {
                                        GameBoardObjectInternal left = getPrevColObject(nextNextObject.getPos());
                                        if (left != null && checkMoreMovesNext(curObject.type, left,
                                            getNextRowObject(left.getPos()), curObject.hasLeft(), nextObject.hasLeft())) {
                                            return true;
                                        }
                                        GameBoardObjectInternal right = getNextColObject(nextNextObject.getPos());
                                        if (right != null && checkMoreMovesNext(curObject.type, right,
                                            getNextRowObject(right.getPos()), curObject.hasRight(), nextObject.hasRight())) {
                                            return true;
                                        }
                                        GameBoardObjectInternal next = getNextRowObject(nextNextObject.getPos());
                                        if (next != null && checkMoreMovesNext(curObject.type, next,
                                            getNextRowObject(next.getPos()), true, nextObject.hasUp())) {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }

                        // COL part

                        GameBoardObjectInternal nextColObject = getNextColObject(pos);
                        if (nextColObject != null && nextColObject.isPlayable()) {
                            GameBoardObjectInternal nextNextObject = getNextColObject(nextColObject.getPos());
                            if (nextNextObject != null && nextNextObject.isPlayable()) {
                                if (nextColObject.type != curObject.type) {
                                    if (nextNextObject.type == curObject.type) {
                                        if (!nextColObject.isLocked() && !nextColObject.isHighlighted()) {
                                            GameBoardObjectInternal topOrDown = getNextRowObject(nextColObject.getPos());
                                            if (topOrDown != null && topOrDown.type == curObject.type
                                                && !topOrDown.isLocked() && !topOrDown.isHighlighted()) {
                                                return true;
                                            }
                                            topOrDown = getPrevRowObject(nextColObject.getPos());
                                            if (topOrDown != null && topOrDown.type == curObject.type
                                                && !topOrDown.isLocked() && !topOrDown.isHighlighted()) {
                                                return true;
                                            }
                                            GameBoardObjectInternal next = getNextColObject(nextNextObject.getPos());
                                            if (next != null && next.type == curObject.type
                                                && !curObject.isHighlighted()) {
                                                return true;
                                            }
                                        }
                                    } else {
                                        if (!curObject.isHighlighted() && !curObject.isLocked()) {
                                            GameBoardObjectInternal top = getNextRowObject(curObject.getPos());
                                            GameBoardObjectInternal next = getNextRowObject(nextColObject.getPos());
                                            GameBoardObjectInternal nextNext = getNextRowObject(nextNextObject.getPos());
                                            if (next != null && nextNext != null &&
                                                next.type == curObject.type && nextNext.type == curObject.type &&
                                                top != null && top.isPlayable() && !top.isLocked()
                                                && !top.isHighlighted()) {
                                                return true;
                                            }
                                            GameBoardObjectInternal down = getPrevRowObject(curObject.getPos());
                                            GameBoardObjectInternal prev = getPrevRowObject(nextColObject.getPos());
                                            GameBoardObjectInternal prevPrev = getPrevRowObject(nextNextObject.getPos());
                                            if (prev != null && prevPrev != null &&
                                                prev.type == curObject.type && prevPrev.type == curObject.type &&
                                                down != null && down.isPlayable() && !down.isLocked()
                                                && !down.isHighlighted()) {
                                                return true;
                                            }
                                        }
                                    }
                                } else {
                                    if (nextNextObject.type != curObject.type && !nextNextObject.isLocked()
                                        && !nextNextObject.isHighlighted()) {
                                        GameBoardObjectInternal top = getNextRowObject(nextNextObject.getPos());
                                        if (top != null && checkMoreMovesNext(curObject.type, top,
                                            getNextColObject(top.getPos()), curObject.hasUp(), nextColObject.hasUp())) {
                                            return true;
                                        }
                                        GameBoardObjectInternal down = getPrevRowObject(nextNextObject.getPos());
                                        if (down != null && checkMoreMovesNext(curObject.type, down,
                                            getNextColObject(down.getPos()), curObject.hasDown(), nextColObject.hasDown())) {
                                            return true;
                                        }
                                        GameBoardObjectInternal next = getNextColObject(nextNextObject.getPos());
                                        if (next != null && checkMoreMovesNext(curObject.type, next,
                                            getNextColObject(next.getPos()), true, nextColObject.hasRight())) {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Also accepts the case where type sits at obj and again at nextObj, provided both pair
        /// members allow the move in that direction.
        /// </summary>
        private bool checkMoreMovesNext(GameBoardObjectType type,
            GameBoardObjectInternal obj, GameBoardObjectInternal nextObj, bool o1CanGoNext, bool o2CanGoNext)
        {
            if (obj.type == type && (!obj.isLocked() && !obj.isHighlighted() || (
                nextObj != null && nextObj.type == type && o1CanGoNext && o2CanGoNext))) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills empty cells in index order. Each pick is redrawn while it would make three in a
        /// row with the two cells below or the two cells to the left, so the starting board never
        /// has a run.
        /// </summary>
        private void fillBoard()
        {
            // Create new objects array
            for (int i = 0; i < board.Length; ++i) {
                if (board[i] == null) {
                    GameBoardObjectType type;
                    while (true) {
                        type = getRandomType();
                        // Only lower and left neighbours exist yet, so checking them is enough to
                        // prevent a run.
                        GameBoardObjectInternal obj = getPrevRowObject(i);
                        if (obj != null && obj.type == type) {
                            obj = getPrevRowObject(obj.getPos());
                            if (obj != null && obj.type == type) {
                                continue;
                            }
                        }
                        obj = getPrevColObject(i);
                        if (obj == null || obj.type != type) {
                            break;
                        }
                        obj = getPrevColObject(obj.getPos());
                        if (obj == null || obj.type != type) {
                            break;
                        }
                    }
                    board[i] = new GameBoardObjectInternal(this, type, i);
                }
            }
            setPositions();
        }

        /// <summary>
        /// Gives every object its index and its four swap flags: left, right, up, down. A flag is
        /// set only when both cells are playable, unlocked and not highlighted.
        /// </summary>
        private void setPositions()
        {
            int boardSize = board.Length;
            for (int i = 0; i < boardSize; ++i) {
                GameBoardObjectInternal obj = board[i];
                obj.setPos(i,
                    isBoardObjectMovableInDirection(i, obj, getPrevColObject(i)),
                    isBoardObjectMovableInDirection(i, obj, getNextColObject(i)),
                    isBoardObjectMovableInDirection(i, obj, getNextRowObject(i)),
                    isBoardObjectMovableInDirection(i, obj, getPrevRowObject(i))
                    );
            }
        }

        private bool isBoardObjectMovableInDirection(int pos, GameBoardObjectInternal obj, GameBoardObjectInternal nearObj)
        {
            return obj.isPlayable() && !obj.isLocked() && !obj.isHighlighted() && nearObj != null
                && nearObj.isPlayable() && !nearObj.isLocked() && !nearObj.isHighlighted();
        }

        private GameBoardObjectInternal getPrevRowObject(int pos)
        {
            int prevPos = pos - meta.cols;
            return prevPos >= 0 ? board[prevPos] : null;
        }

        private GameBoardObjectInternal getNextRowObject(int pos)
        {
            int nextPos = pos + meta.cols;
            // The row check catches indexes past the top row. Out-of-range positions give a null
            // neighbour, not an exception.
            return posToRow(nextPos) < meta.rows ? board[nextPos] : null;
        }

        private GameBoardObjectInternal getPrevColObject(int pos)
        {
            // Column 0 has no left neighbour, so this never reaches the end of the previous row.
            return posToCol(pos) == 0 ? null : board[pos - 1];
        }

        private GameBoardObjectInternal getNextColObject(int pos)
        {
            return (posToCol(pos) + 1) < meta.cols ? board[pos + 1] : null;
        }

        public int posToCol(int pos)
        {
            return pos % meta.cols;
        }

        public int posToRow(int pos)
        {
            return pos / meta.cols;
        }

        private GameBoardObjectType getRandomType()
        {
            // Draws only from the first getMovableCount() types, so new pieces are always of a
            // movable type.
            return (GameBoardObjectType) random.Next(0, 
                GameBoardObjectInternal.getMovableCount());
        }

        private int getPosFromRowCol(int row, int col)
        {
            return row * meta.cols + col;
        }
    }
}
