/*
 * Keeps one static in-memory list of tracking slots, built lazily by GetTrackList from a
 * shared-memory segment or, when that is empty, from a SQL query. Edit methods change slots in
 * place and then call SaveTracking, which writes the list to shared memory and to a JSON file.
 * Moves and inserts come down to Swap, which exchanges pieces while each slot keeps its
 * POSITION_N. A FileSystemWatcher, started when TrackingMap is first touched, appends a log line
 * whenever the .trk file is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Configuration;
using System.IO;
using ThinkIt.ShareMem;
using Newtonsoft.Json;
using System.Security.AccessControl;


namespace MyTracking
{
    /// <summary>
    /// Watches a single file for last-write changes and appends one timestamped line per change
    /// event to a log file.
    /// </summary>
    public class FileWatcherWrapper
    {
        public FileSystemWatcher watcher = null;
        public FileWatcherWrapper()
        {
            watcher = new FileSystemWatcher();
            // Folder and file name are split from one full path so the watcher covers only that
            // file.
            watcher.Path = Path.GetDirectoryName("c:/Tracking/FurnaceTracking.trk");
            watcher.Filter = Path.GetFileName("c:/Tracking/FurnaceTracking.trk");
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            // Set after the handler is attached, so no change event is missed before a handler
            // exists.
            watcher.EnableRaisingEvents = true;
        }

        // Define the event handlers.
        public void OnChanged(object source, FileSystemEventArgs e)
        {
            // The true argument opens the log in append mode, so each event adds a line holding
            // the changed path and local time.
            StreamWriter outputFile = new StreamWriter("c:/Tracking/FurnaceTracking.log", true);
            outputFile.WriteLine(String.Format("File：{0} 在{1}被修改了", e.FullPath, DateTime.Now.ToLocalTime()));
            outputFile.Close();
        }
    }

public delegate void TrackingUpdateHandler();
    public class TrackingMap
    {

        /// <summary>
        /// Static initializers run on first use of TrackingMap, so the watcher and the
        /// shared-memory segment exist before any load or save.
        /// </summary>
        public static FileWatcherWrapper watcherwrapper = new FileWatcherWrapper();
        public static MyShareMem mmf = new MyShareMem("Global\\TrackingMapMMF");
        /// <summary>
        /// The single list every method reads and mutates; it stays null until GetTrackList builds
        /// it, and the locals named trackinglist below refer to this same object.
        /// </summary>
        static List<TrackingItem> trackinglist;
        public static event TrackingUpdateHandler TrackingUpdate;
        public string datafile;
   
        /// <summary>
        /// Called only by GetTrackList for its side effect on the static field: shared memory is
        /// tried first, and an empty result falls back to the database, whose rows are then written
        /// out.
        /// </summary>
        private TrackingMap()
        {
            trackinglist = LoadFromMMF();
            if (trackinglist.Count == 0)
            {
                trackinglist = LoadFromDB();
                SaveTracking(trackinglist);
            }
          
    }

        /// <summary>
        /// Shared memory gets the list passed in, but the JSON file is written from GetTrackList;
        /// every caller here passes the static list, so both hold the same data.
        /// </summary>
        public static void SaveTracking(List<TrackingItem> list)
        {
            SaveToMMF(list);
            SaveToJsonFile();
        }

        /// <summary>
        /// The first call builds the list; later calls return the same object, so a change made
        /// through one caller is seen by all others.
        /// </summary>
        public static List<TrackingItem> GetTrackList()
        {
            if (trackinglist == null)
            {
                new TrackingMap();
            }
             return trackinglist;
        }

        public static void SaveToFile()
        {
            List<TrackingItem> list = GetTrackList();
            // The false argument overwrites the file with Newtonsoft JSON of the whole list.
            StreamWriter stream = new StreamWriter("c:/Tracking/FurnaceTracking.trk", false);
            stream.Write(JsonConvert.SerializeObject(list));
            stream.Close();
        }

        public static void SaveToFile(List<TrackingItem> list)
        {
            StreamWriter stream = new StreamWriter("c:/Tracking/FurnaceTracking.trk", false);
            stream.Write(JsonConvert.SerializeObject(list));
            stream.Close();
        }

        public static void SaveToJsonFile()
        {
            StreamWriter stream = new StreamWriter("c:/Tracking/FurnaceTracking.json", false);
            // Uses the ToMyJson extension rather than Newtonsoft, unlike the .trk writers.
            stream.Write(GetTrackList().ToMyJson());
            stream.Close();
        }

        public static void SaveToMMF()
        {

            mmf.WriteMMF(GetTrackList().ToMyJson());
        }

        public static void SaveToMMF(List<TrackingItem> list)
        {
            mmf.WriteMMF(list.ToMyJson());
        }

        private static void SaveToDB()
        {

        }

        private static void InitShm()
        {

            try
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a fixed 40960-byte buffer from a named segment and decodes all of it with the
        /// system default code page before parsing.
        /// </summary>
        public static List<TrackingItem> LoadFromShm()
        {
            byte[] b = new byte[40960];
            ShareMem.Read(ref b,0,b.Length, "FurnaceTrackingMap");
            String jsonstr = System.Text.Encoding.Default.GetString(b);
          
            return JsonConvert.DeserializeObject<List<TrackingItem>>(jsonstr);
        }

        /// <summary>
        /// If the shared-memory text parses to null, LoadFromDB runs, which assigns the static
        /// field and writes its rows to shared memory through SaveToMMF, so the second read finds
        /// that fresh data.
        /// </summary>
        public static List<TrackingItem> LoadFromMMF()
        {
            String jsonstr = MyShareMem.ReadMMF();
            List<TrackingItem> list = JsonConvert.DeserializeObject<List<TrackingItem>>(jsonstr);
            if (list == null)
            {
                trackinglist = LoadFromDB();
                jsonstr = MyShareMem.ReadMMF();
                list = JsonConvert.DeserializeObject<List<TrackingItem>>(jsonstr);
            }
            return list;
        }

        public static List<TrackingItem> LoadFromFile()
        {
            // The using block disposes the reader even when deserialization throws.
            using (StreamReader stream = new StreamReader("c:/Tracking/FurnaceTracking.trk"))
            {
                return JsonConvert.DeserializeObject<List<TrackingItem>>(stream.ReadToEnd());
            }
        }

        public static List<TrackingItem> LoadFromJsonFile()
        {
            using (StreamReader stream = new StreamReader("c:/Tracking/FurnaceTracking.json", false))
            {
                string json = stream.ReadToEnd();
                return JsonConvert.DeserializeObject<List<TrackingItem>>(json);
            }
        }

        /// <summary>
        /// The right outer join keeps every TRK_ZONE_ARRAY row even without a PDI match, and rows
        /// come back sorted by area and then position, which fixes the list order that index-based
        /// edits rely on. Any failure, including a failed cast of a column value, is rethrown as a
        /// NullReferenceException carrying the original message.
        /// </summary>
        private static List<TrackingItem> LoadFromDB()
        {
            DataTable trackingdatatable = null;
            List<TrackingItem> list = new List<TrackingItem>();

            using (SqlConnection _SqlConnection = new SqlConnection(GetOnLineDbConnectionString()))
            {

                // create the SQL query string
                try
                {
                    _SqlConnection.Open();
                    String _SqlString = String.Format(
                        @"SELECT 
                        TRK_ZONE_ARRAY.TRK_AREA_N,
                        TRK_ZONE_ARRAY.TRK_ZONE_N,
                        TRK_ZONE_ARRAY.POSITION_N,
                        TRK_ZONE_ARRAY.PIECE_ID,
                        TRK_ZONE_ARRAY.CHARGING_SIDE,
                        TRK_ZONE_ARRAY.PIECE_TYPE, 
                        TRK_ZONE_ARRAY.ENTRY_ZONE_TIME, 
                        PDI.ENTRY_THICK, 
                        PDI.ENTRY_WIDTH, 
                        PDI.ENTRY_LENGTH
                        FROM PDI RIGHT OUTER JOIN TRK_ZONE_ARRAY ON PDI.PIECE_ID = TRK_ZONE_ARRAY.PIECE_ID
                        ORDER BY TRK_AREA_N,POSITION_N ASC");

                    SqlDataAdapter _SqlAdapter = new SqlDataAdapter(_SqlString, _SqlConnection);
                    trackingdatatable = new DataTable();
                    _SqlAdapter.Fill(trackingdatatable);

                    foreach (DataRow row in trackingdatatable.Rows)
                    {
                        TrackingItem item = new TrackingItem();
                        item.PIECE_ID = (string)row["PIECE_ID"];
                        item.POSITION_N = (int)row["POSITION_N"];
                        item.Side = (int)row["CHARGING_SIDE"];
                        item.TRK_AREA_N = (int)row["TRK_AREA_N"];
                        item.Zone = (int)row["TRK_ZONE_N"];
                        // Width x length x thickness, e.g. 1200, 9000 and 220 give
                        // "1200x9000x220"; a missing PDI row formats as empty parts, giving "xx",
                        // the same text a cleared slot gets.
                        item.DIMENSIONS = String.Format("{0}x{1}x{2}", row["ENTRY_WIDTH"], row["ENTRY_LENGTH"], row["ENTRY_THICK"]);
                        list.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    throw new NullReferenceException(String.Format("Error querying TRK_ZONE_ARRAY table ({0})", ex.Message));
                }
            }


            // Writing here lets LoadFromMMF reread the data from shared memory right after calling
            // this method.
            SaveToMMF(list);

            return list;
        }

        public static string GetOnLineDbConnectionString()
        {
            return GetDbConnectionString("OnLineDb_ConnectionString");
        }

        private static string GetDbConnectionString(string connectionStringName)
        {
            ConnectionStringSettings connectionStringSettings = ConfigurationManager.ConnectionStrings[connectionStringName];
            // A missing named entry fails at once instead of passing a null connection string on.
            if (connectionStringSettings == null) throw new System.InvalidOperationException(String.Format("The connection string {0} was not found in the web.config", connectionStringName));
            return connectionStringSettings.ConnectionString;
            
        }
        /// <summary>
        /// Raises TrackingUpdate only when a handler is attached; none of the edit methods in this
        /// class raise it themselves.
        /// </summary>
        public static void EmitTrackingUpdate()
        {
            if (TrackingUpdate != null)
            {
                TrackingUpdate();
            }
        }

        /// <summary>
        /// Clears the slot instead of removing it, so list length and positions stay fixed; an
        /// index outside the list throws.
        /// </summary>
        public static void DeleteByIndex(int index)
        {
            List<TrackingItem> trackinglist = GetTrackList();
            trackinglist[index].PIECE_ID = "";
            trackinglist[index].Side = 0;
            trackinglist[index].DIMENSIONS = "xx";
            SaveTracking(trackinglist);
        }

        /// <summary>
        /// An unknown piece id leaves every slot as it was, but the list is still saved.
        /// </summary>
        public static void Delete(string pieceid)
        {
            List<TrackingItem> trackinglist = GetTrackList();
            int index = trackinglist.FindIndex(x => x.PIECE_ID == pieceid);
                 if (index != -1)
                {
                       trackinglist[index].PIECE_ID = "";
                        trackinglist[index].Side = 0;
                      trackinglist[index].DIMENSIONS = "xx";
                }
            
            SaveTracking(trackinglist);
        }

        /// <summary>
        /// The static list is not reassigned, so GetTrackList keeps returning the old in-memory
        /// data.
        /// </summary>
        public static void SycFromDB()
        {
            List<TrackingItem> trackingmap = LoadFromDB();
            SaveToMMF(trackingmap);
        }

       
        /// <summary>
        /// Exchanges the two items, then gives each slot back its own POSITION_N, so pieces move
        /// while positions stay with their indexes. Example: A at position 5 and B at position 6
        /// become B at 5 and A at 6.
        /// </summary>
        public static void Swap(int index1, int index2)
        {

            List<TrackingItem> trackinglist = GetTrackList();
            TrackingItem item = trackinglist[index2];
            int position2 = trackinglist[index2].POSITION_N;
            int position1 = trackinglist[index1].POSITION_N;
            trackinglist[index2] = trackinglist[index1];
            trackinglist[index1] = item;
            trackinglist[index1].POSITION_N = position1;
            trackinglist[index2].POSITION_N = position2;
            SaveTracking(trackinglist);
        }

        /// <summary>
        /// Neighbours are the items with the same area and side, sorted by position; the next one's
        /// position and this one's are mapped back to full-list indexes by area and position before
        /// swapping. The last item of its group, or an unknown id, makes this throw.
        /// </summary>
        public static void MoveDown(string pieceid)
        {
            List<TrackingItem> trackinglist = GetTrackList();

            TrackingItem temp = trackinglist.Find(x => x.PIECE_ID == pieceid);
            int furnaceno = temp.TRK_AREA_N;
            int side = temp.Side;
      
            List<TrackingItem> list = trackinglist.Where(x => x.TRK_AREA_N == furnaceno && x.Side == side).OrderBy(x => x.POSITION_N).ToList();
            int index = list.FindIndex(x => x.PIECE_ID == pieceid);
            int Position_N1 = temp.POSITION_N;
            int Position_N2 = list[index + 1].POSITION_N;


            int Index1 = trackinglist.FindIndex(x => x.POSITION_N == Position_N1 && x.TRK_AREA_N == furnaceno);
            int Index2 = trackinglist.FindIndex(x => x.POSITION_N == Position_N2 && x.TRK_AREA_N == furnaceno);
            Swap(Index1, Index2); 
        }

        /// <summary>
        /// Mirror of MoveDown using the previous neighbour; the first item of its group, or an
        /// unknown id, makes this throw.
        /// </summary>
        public static void MoveUp(string pieceid)
        {
            List<TrackingItem> trackinglist = GetTrackList();

            TrackingItem temp = trackinglist.Find(x => x.PIECE_ID == pieceid);
            int furnaceno = temp.TRK_AREA_N;
            int side = temp.Side;
      
            List<TrackingItem> list = trackinglist.Where(x => x.TRK_AREA_N == furnaceno && x.Side == side).OrderBy(x => x.POSITION_N).ToList();
            int index = list.FindIndex(x => x.PIECE_ID == pieceid);
            int Position_N1 = list[index].POSITION_N;
            int Position_N2 = list[index - 1].POSITION_N;


            int Index1 = trackinglist.FindIndex(x => x.POSITION_N == Position_N1 && x.TRK_AREA_N == furnaceno);
            int Index2 = trackinglist.FindIndex(x => x.POSITION_N == Position_N2 && x.TRK_AREA_N == furnaceno);
            Swap(Index1, Index2);
        }

        /// <summary>
        /// The filtered list supplies only a count: the swaps use the loop counter plus a fixed
        /// offset chosen by furnaceno, walking from the end backwards so the last slot's piece ends
        /// up first and the others shift one slot on. Example: furnace 1 with A, B, C at indexes 4,
        /// 5, 6 gives count 2 after removal; swap(5,6) yields A, C, B, then swap(4,5) yields C, A,
        /// B.
        /// </summary>
        public static void MoveAllDown(int furnaceno, int furnaceside)
        {
            List<TrackingItem> list = GetTrackList()
                .Where(x => x.TRK_AREA_N == furnaceno)
                .OrderBy(x => x.POSITION_N).ToList();

            //删掉最后一个，保证长度不变
            list.RemoveAt(list.Count - 1);
            int endIndex = list.Count - 1;
            //两两交换
            int index1 = 0;
            for (int i = endIndex; i >= 0; i--)
            {
                if (furnaceno == 1)
                {
                    index1 = i + 4;
                }
                if (furnaceno == 2)
                {
                    index1 = i + 64;
                }
                int index2 = index1 + 1;
                Swap( index1, index2);
            }
        }
        public static void Insert(string pieceid, int furnaceno, int furnaceside)
        { InsertEntrySide(furnaceno, furnaceside, pieceid); }
        /// <summary>
        /// After the shift, the area's first slot holds the piece that was last; its PIECE_ID and
        /// Side are overwritten with the new piece, while DIMENSIONS is left unchanged.
        /// </summary>
        public static void InsertEntrySide(int furnaceno, int furnaceside, string pieceid)
        {
            MoveAllDown(furnaceno, furnaceside);

            List<TrackingItem> trackinglist = GetTrackList();
            int index = trackinglist.FindIndex(x => x.TRK_AREA_N == furnaceno);
            trackinglist[index].PIECE_ID = pieceid;
            trackinglist[index].Side = furnaceside;
            SaveTracking(trackinglist);
        }
        public static void InsertExitSide()
        { }
        public static void DeleteEntrySide()
        { }
        /// <summary>
        /// Clears the last slot in list order that matches both area and side.
        /// </summary>
        public static void DeleteExitSide(int furnaceno, int furnaceside)
        {
            List<TrackingItem>  trackinglist = GetTrackList();
            // No match gives -1 and throws.
            int index = trackinglist.FindLastIndex(x => x.TRK_AREA_N == furnaceno && x.Side == furnaceside);
            trackinglist[index].PIECE_ID = "";
            trackinglist[index].Side = 0;
            trackinglist[index].DIMENSIONS = "xx";
            SaveTracking(trackinglist);
        }
    }
    /// <summary>
    /// A plain property bag that both JavaScriptSerializer and Newtonsoft read and write;
    /// LoadFromDB fills only area, zone, position, piece id, side and dimensions, so the flags keep
    /// their defaults.
    /// </summary>
    [Serializable]
    public class TrackingItem
    {
        public int Slot { get; set; }

        public int TRK_AREA_N { get; set; }

        public int Zone { get; set; }

        public int POSITION_N { get; set; }

        public string PIECE_ID { get; set; }

        /// <summary>
        /// Cleared slots are given side 0.
        /// </summary>
        public int Side { get; set; }

        public bool HAS_SCHEDULE { get; set; }

        public bool HAS_FRM { get; set; }

        public bool ALLOCATED { get; set; }

        public string DIMENSIONS { get; set; }

        public bool CAN_INSERT { get; set; }
        public bool CAN_DELETE { get; set; }
        public bool HAS_ELIPSIS { get; set; }
    }
}
