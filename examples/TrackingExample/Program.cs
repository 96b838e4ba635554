using System;
using System.IO;
using MyTracking;

namespace TrackingExample
{
    /// <summary>
    /// A caller's part: charges the piece id given as the first argument at furnace 1's entry side.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Directory.CreateDirectory("c:/Tracking");
            TrackingMap.TrackingUpdate += () => Console.WriteLine("Tracking map updated");
            TrackingMap.GetTrackList();
            TrackingMap.InsertEntrySide(1, 1, args[0]);
            TrackingMap.SaveToFile();
            TrackingMap.EmitTrackingUpdate();
            Console.WriteLine(TrackingMap.GetTrackList().ToMyJson());
        }
    }
}
