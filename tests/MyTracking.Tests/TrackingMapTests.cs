/*
 * Exercises the static TrackingMap against one fixed seven-slot layout, written by the constructor
 * into both shared memory and the cached list before each test. Each test calls one loader or
 * mutator, then compares piece ids or whole slots across the stores it expects to match: the
 * cached list, shared memory, the json file and the trk file. Parallel runs are switched off for
 * the assembly because every test works on the same static state, the same shared-memory block and
 * the same files under c:/Tracking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using MyTracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyTracking.Tests
{
    /// <summary>
    /// TrackingMap is static: each test refills the cached list and shared memory with the same
    /// rows, furnace 1 starting at list index 4.
    /// </summary>
    public class TrackingMapTests
    {
        /// <summary>
        /// Piece ids of Rows in list order; the empty second entry is the free slot at area 0,
        /// position 2.
        /// </summary>
        const string Start = "A1,,A3,A4,F1,F2,F3";

        public TrackingMapTests()
        {
            Directory.CreateDirectory("c:/Tracking");
            // Shared memory is filled before the cache is reset, so LoadFromMMF starts out
            // returning the same rows as GetTrackList.
            TrackingMap.SaveToMMF(Rows());
            List<TrackingItem> list = TrackingMap.GetTrackList();
            // The list is cleared and refilled in place rather than replaced, because tests edit
            // the instance GetTrackList returns and expect the save methods to see those edits.
            list.Clear();
            list.AddRange(Rows());
        }

        static List<TrackingItem> Rows()
        {
            return new List<TrackingItem> { Slot(0, 1, "A1", 1), Slot(0, 2, "", 0), Slot(0, 3, "A3", 2), Slot(0, 4, "A4", 1),
                Slot(1, 1, "F1", 1), Slot(1, 2, "F2", 2), Slot(1, 3, "F3", 1) };
        }

        static TrackingItem Slot(int area, int position, string id, int side)
        {
            // Example: Slot(1, 2, "F2", 2) gives area 1, zone 12, position 2, side 2 and
            // dimensions F2x9000x220; an empty id gets dimensions xx.
            return new TrackingItem { TRK_AREA_N = area, Zone = area * 10 + position, POSITION_N = position, PIECE_ID = id, Side = side, DIMENSIONS = id == "" ? "xx" : id + "x9000x220" };
        }

        static string Ids(List<TrackingItem> list)
        {
            return string.Join(",", list.Select(x => x.PIECE_ID));
        }

        static string Describe(TrackingItem x)
        {
            return string.Format("{0} {1} {2} {3} {4} {5}", x.TRK_AREA_N, x.Zone, x.POSITION_N, x.PIECE_ID, x.Side, x.DIMENSIONS);
        }

        /// <summary>The cached list holds ids, and a mutator saved it to shared memory and the json file.</summary>
        static void AssertSaved(string ids)
        {
            Assert.Equal(ids, Ids(TrackingMap.GetTrackList()));
            Assert.Equal(ids, Ids(TrackingMap.LoadFromMMF()));
            Assert.Equal(ids, Ids(TrackingMap.LoadFromJsonFile()));
        }

        static void AssertDatabaseMap(List<TrackingItem> list)
        {
            // Expected database rows, which differ from Rows: ids B0001 to B0005, zones 1,1,2,2 in
            // area 0 but 11,12,13 in area 1, and real dimensions on only two slots.
            Assert.Equal(new[] { "0 1 1 B0001 1 1200x9000x220", "0 1 2  0 xx", "0 2 3 B0003 2 xx", "0 2 4  0 xx",
                "1 11 1 B0004 1 xx", "1 12 2 B0005 2 1250x9500x250", "1 13 3  0 xx" }, list.Select(Describe));
        }

        [Fact]
        public void LoadFromMMFFallsBackToTheDatabaseWhenSharedMemoryIsEmpty()
        {
            // Writing empty text stores a zero length, which LoadFromMMF is expected to treat as
            // empty and replace with the database map.
            TrackingMap.mmf.WriteMMF("");
            AssertDatabaseMap(TrackingMap.LoadFromMMF());
        }

        [Fact]
        public void SycFromDBWritesTheDatabaseMapToSharedMemory()
        {
            TrackingMap.SycFromDB();
            AssertDatabaseMap(TrackingMap.LoadFromMMF());
        }

        [Fact]
        public void SaveToFileWritesTheTrkFileThatLoadFromFileReads()
        {
            TrackingMap.SaveToFile();
            Assert.Equal(Start, Ids(TrackingMap.LoadFromFile()));
            // Saving an explicit list replaces the file's contents, so exactly one slot comes
            // back.
            TrackingMap.SaveToFile(new List<TrackingItem> { Slot(2, 1, "T1", 1) });
            Assert.Equal("2 21 1 T1 1 T1x9000x220", Describe(TrackingMap.LoadFromFile().Single()));
        }

        [Fact]
        public void ChangingTheTrkFileAppendsALineToTheLog()
        {
            string log = "c:/Tracking/FurnaceTracking.log";
            // The log line appears some time after the trk file changes, so the loop polls every
            // 100 ms for about 10 s, opening with FileShare.ReadWrite so a writer holding the log
            // open does not block the read.
            File.Delete(log);
            TrackingMap.SaveToFile();
            string text = "";
            for (int i = 0; i < 100 && !text.Contains("FurnaceTracking.trk"); i++)
            {
                Thread.Sleep(100);
                if (File.Exists(log))
                    using (StreamReader reader = new StreamReader(File.Open(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = reader.ReadToEnd();
            }
            Assert.Contains("FurnaceTracking.trk", text);
        }

        [Fact]
        public void SaveToJsonFileWritesTheCachedListThatLoadFromJsonFileReads()
        {
            // The cached item is changed in place without saving, so the json file can only show
            // J1 if SaveToJsonFile writes the cached list.
            TrackingMap.GetTrackList()[0].PIECE_ID = "J1";
            TrackingMap.SaveToJsonFile();
            Assert.Equal("J1,,A3,A4,F1,F2,F3", Ids(TrackingMap.LoadFromJsonFile()));
        }

        [Fact]
        public void SharedMemoryKeepsTheListLastSaved()
        {
            TrackingMap.SaveToMMF(new List<TrackingItem> { Slot(2, 1, "M1", 1) });
            Assert.Equal("2 21 1 M1 1 M1x9000x220", Describe(TrackingMap.LoadFromMMF().Single()));
            // The overload with no arguments saves the cached list, putting Start back over the
            // single M1 slot.
            TrackingMap.SaveToMMF();
            Assert.Equal(Start, Ids(TrackingMap.LoadFromMMF()));
            TrackingMap.GetTrackList()[0].PIECE_ID = "S1";
            TrackingMap.SaveTracking(TrackingMap.GetTrackList());
            AssertSaved("S1,,A3,A4,F1,F2,F3");
        }

        [Fact]
        public void LoadFromShmReadsTheBlockAnotherProgramWrites()
        {
            // The block uses the name and size that LoadFromShm reads and holds raw json with no
            // length prefix, unlike the length-prefixed layout MyShareMem writes.
            using (MemoryMappedFile block = MemoryMappedFile.CreateOrOpen("FurnaceTrackingMap", 40960))
            using (MemoryMappedViewAccessor view = block.CreateViewAccessor())
            {
                byte[] json = Encoding.Default.GetBytes(Rows().ToMyJson());
                view.WriteArray(0, json, 0, json.Length);
                Assert.Equal(Rows().Select(Describe), TrackingMap.LoadFromShm().Select(Describe));
            }
        }

        [Fact]
        public void DeleteByIndexAndDeleteEmptyTheSlot()
        {
            // Index 0 and id F2 are emptied but keep their area, zone and position; an unknown id
            // is expected to change nothing.
            TrackingMap.DeleteByIndex(0);
            TrackingMap.Delete("F2");
            TrackingMap.Delete("unknown");
            AssertSaved(",,A3,A4,F1,,F3");
            Assert.Equal("0 1 1  0 xx", Describe(TrackingMap.GetTrackList()[0]));
            Assert.Equal("1 12 2  0 xx", Describe(TrackingMap.GetTrackList()[5]));
        }

        [Fact]
        public void SwapExchangesPiecesButEachIndexKeepsItsPosition()
        {
            // Indexes 4 and 5 hold F1 and F2; only the ids move, and positions stay 1,2,3,4,1,2,3.
            TrackingMap.Swap(4, 5);
            AssertSaved("A1,,A3,A4,F2,F1,F3");
            Assert.Equal("1,2,3,4,1,2,3", string.Join(",", TrackingMap.GetTrackList().Select(x => x.POSITION_N)));
        }

        [Fact]
        public void MoveDownAndMoveUpSkipPiecesOfTheOtherSide()
        {
            // Trace: F1 at index 4 is side 1, so it skips F2 (side 2) and swaps with F3 at index
            // 6; then A4 at index 3 passes A3 (side 2) and the empty slot (side 0) and swaps with
            // A1.
            TrackingMap.MoveDown("F1");
            AssertSaved("A1,,A3,A4,F3,F2,F1");
            TrackingMap.MoveUp("A4");
            AssertSaved("A4,,A3,A1,F3,F2,F1");
        }

        [Fact]
        public void MoveDownAndMoveUpThrowPastTheEndsOfTheirSide()
        {
            // F3 is the last side-1 slot of furnace 1 and F1 the first, so neither has a neighbour
            // on its side; after the throws the list must still read as Start.
            Assert.Throws<ArgumentOutOfRangeException>(() => TrackingMap.MoveDown("F3"));
            Assert.Throws<ArgumentOutOfRangeException>(() => TrackingMap.MoveUp("F1"));
            Assert.Throws<NullReferenceException>(() => TrackingMap.MoveDown("unknown"));
            Assert.Equal(Start, Ids(TrackingMap.GetTrackList()));
        }

        [Fact]
        public void MoveAllDownShiftsTheFurnaceOneSlotOn()
        {
            // Expected result F3,F1,F2: F1 and F2 each move one slot on and F3 ends up in the
            // first slot.
            TrackingMap.MoveAllDown(1, 1);
            AssertSaved("A1,,A3,A4,F3,F1,F2");
        }

        [Fact]
        public void InsertEntrySideAndInsertChargeAtTheFurnaceEntry()
        {
            // N1 takes the furnace's first slot and F3 is dropped off the end; Insert then does
            // the same to N1, F1 and F2, leaving sides 1,2,1 in slot order.
            TrackingMap.InsertEntrySide(1, 2, "N1");
            AssertSaved("A1,,A3,A4,N1,F1,F2");
            TrackingMap.Insert("N2", 1, 1);
            AssertSaved("A1,,A3,A4,N2,N1,F1");
            Assert.Equal("1,2,1", string.Join(",", TrackingMap.GetTrackList().Skip(4).Select(x => x.Side)));
        }

        [Fact]
        public void DeleteExitSideEmptiesTheLastSlotOfThatSide()
        {
            // Index 6 held F3, the last side-1 piece of furnace 1; with 3 as the second argument
            // no slot matches and the call throws.
            TrackingMap.DeleteExitSide(1, 1);
            AssertSaved("A1,,A3,A4,F1,F2,");
            Assert.Equal("1 13 3  0 xx", Describe(TrackingMap.GetTrackList()[6]));
            Assert.Throws<ArgumentOutOfRangeException>(() => TrackingMap.DeleteExitSide(1, 3));
        }

        [Fact]
        public void EmitTrackingUpdateRaisesTheEvent()
        {
            int calls = 0;
            TrackingUpdateHandler handler = () => calls++;
            // Raised once before any handler is added, so the test also checks that an event with
            // no subscribers does not throw and counts nothing.
            TrackingMap.EmitTrackingUpdate();
            TrackingMap.TrackingUpdate += handler;
            TrackingMap.EmitTrackingUpdate();
            TrackingMap.TrackingUpdate -= handler;
            Assert.Equal(1, calls);
        }

        [Fact]
        public void JsonHelpersRoundTripAList()
        {
            string json = Rows().ToMyJson();
            Assert.Equal(Rows().Select(Describe), json.FromMyJson<List<TrackingItem>>(json).Select(Describe));
            // Null is expected to serialize to empty text rather than to the json literal null.
            Assert.Equal("", ((object)null).ToMyJson());
        }
    }
}
