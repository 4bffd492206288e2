/*
 * Runs actions on background threads, and reads and writes text files synchronously, reporting
 * each result through a callback on the calling thread. When the four-argument File.Replace
 * overload exists, saves write a temporary file and then swap it into place; that overload is
 * looked up once by reflection and cached in static fields.
 */
using System;
using System.Threading;
using System.IO;
using System.Reflection;

namespace WSA.util {

    public class BGTask {
        
        /// <summary>
        /// Set on the first save so the reflection lookup runs only once; replaceMethod stays null
        /// if the overload is absent, and saves then overwrite the file directly.
        /// </summary>
        static private bool replaceChecked = false;
        static private MethodInfo replaceMethod;

        static public void Run(Action a) {
            // The action is passed as the thread's start argument, and doWork casts it back to
            // Action before running it.
            Thread thread = new Thread(new ParameterizedThreadStart(doWork));
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start(a);
        }

        static public void ThreadSleep(int milliseconds, Action act) {
            Thread.Sleep(milliseconds);
            if (act != null) {
                act();
            }
        }
        
        static public bool isSleepBlocking() {
            return true;
        }
        
        static private void doWork(System.Object o) {
            Action act = (Action)o;
            act();
        }
        
        static public bool isStorageAsync() {
            return false;
        }
        
        /// <summary>
        /// isLegacyRW and name are unused; any read error, such as a missing file, reaches the
        /// callback as a null string.
        /// </summary>
        static public void readStorage(string path, bool isLegacyRW, string name, Action<string> cb) {
            try {
                cb(File.ReadAllText(path));
            } catch (Exception e) {
                cb(null);
            }
        }
        
        static public void saveStorage(string path, string sData, bool isLegacyRW, string name, Action cb) {
            if (replaceChecked == false) {
                replaceChecked = true;
                replaceMethod = typeof(File).GetMethod("Replace", new System.Type[]{typeof(string),typeof(string),typeof(string),typeof(bool)});
            }
            
            // File.Replace needs its destination to exist, so an empty file is created first.
            if (replaceMethod != null && File.Exists(path) == false) {
                using(File.Create(path)){}
            }
            
            if (replaceMethod == null) {
                try {
                    File.WriteAllText(path, sData);
                    cb();
                } catch (Exception e) {
                    cb();
                }
            } else {
                // The data goes to path + "_tm", which then replaces path with no backup file
                // kept; the callback runs after success or failure alike.
                try {
                    string tmPath = path+"_tm";
                    File.WriteAllText(tmPath, sData);
                    replaceMethod.Invoke(null, new object[]{tmPath,path,null,true});
                    cb();
                } catch (Exception e) {
                    cb(); 
                    //this is ok, when saving we may run into a concurrency issue if we have multiple native saves happening
                }
            }
        }
    }

}
