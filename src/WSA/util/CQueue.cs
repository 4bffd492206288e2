/*
 * Queues actions from any thread; check runs them in order on its caller's thread until the queue
 * is empty, including actions added while it runs.
 */
using System;
using System.Collections.Concurrent;

namespace WSA.util {
    
    public class CQueue {
        private ConcurrentQueue<Action> queue= new ConcurrentQueue<Action>();
        
        public void add(Action a) {
            queue.Enqueue(a);
        }
        
        public void check() {
            Action a;
            while(queue.TryDequeue(out a)) {
                a();
            }
        }
    }
}
