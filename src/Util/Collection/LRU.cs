/*
 * Caches factory-made items under keys, keeping at most Limit of them. When a new key arrives at
 * the limit, the least recently used item is released. Items are nodes of a circular doubly linked
 * list around a factory-made head. The most recently used node sits right after the head and the
 * oldest just before it, while a dictionary maps keys to nodes. Every public operation locks the
 * instance, and Release is called on each node that leaves the list.
 */
using System;
using System.Collections.Generic;

using Valnovo.Util.Java;

namespace Valnovo.Util.Collection
{
    /// <summary>
    /// LRU implements a Least Recently Used cache driving factories generating cached items T.
    /// </summary>
    public sealed class LRU<K, T> where T : LRU<K, T>.Node<K>
    {
        /// <summary>
        /// Should hold exactly the nodes linked into the ring, never the head; IsConsistent checks
        /// this against the list and _size.
        /// </summary>
        private readonly Dictionary<K, Node<K>> _items = new Dictionary<K, Node<K>>();
        private readonly Factory<K, T> _factory;
        private readonly T _head;
        private int _size;

        /// <summary>
        /// Maximimum number of items to cache.
        /// </summary>
        public int Limit { get; private set; }

        public LRU(Factory<K, T> factory, int limit)
        {
            _factory = factory;
            Limit = limit;
            _head = _factory.CreateHead();
            // An empty ring is the head linked to itself, so linking and unlinking need no null
            // checks.
            _head.Next = _head.Prev = _head;
        }

        public int Size()
        {
            lock(this)
            {
                return _size;
            }
        }

        public T Get(K key)
        {
            lock(this)
            {
                Node<K> n;
                if(!_items.TryGetValue(key, out n))
                {
                    // Not in structure
                    if(_size == Limit)
                    {
                        // The node just before the head is the least recently used one; it is
                        // released before the new item is created.
                        Remove(_head.Prev);
                    }

                    // The factory runs inside the lock, so a slow CreateItem holds up every other
                    // caller.
                    n = _factory.CreateItem(key);
                    AddFirst(n);
                }
                else
                {
                    // Touch
                    Touch(n);
                }
                // The cast holds because only factory-made T nodes are put into the dictionary.
                return (T)n;
            }
        }

        /// <summary>
        /// Unlike Get, a missing key creates nothing, and the result is null.
        /// </summary>
        public T GetExisting(K key)
        {
            lock(this)
            {
                Node<K> n;
                if(_items.TryGetValue(key, out n))
                {
                    Touch(n);
                    return (T)n;
                }

                return default(T);
            }
        }

        /// <summary>
        /// Drops from the old end every item whose last touch tick is below old; ticks come from
        /// DateTime.UtcNow, so old must be in UTC ticks. The walk starts at the head and steps
        /// backward while the previous node is stale. For nodes touched at 5, 3 and 1 (newest
        /// first) with old set to 4, n stops on the node touched at 3. Stepping more than _size
        /// times is reported as a corrupted structure.
        /// </summary>
        public void RemoveStale(long old)
        {
            lock(this)
            {
                Node<K> n = _head;
                int i = 0;
                int max = _size;
                while(n.Prev != _head && n.Prev.LastTouched < old)
                {
                    if(i++ == max)
                    {
                        throw new IllegalStateException("Corrupted LRU structure");
                    }
                    n = n.Prev;
                }
                // No stale node was found, so the ring stays as it is.
                if(n == _head)
                {
                    return;
                }

                // Cuts off the whole stale tail at once by joining the newest fresh node, or the
                // head, back to the head. The stale nodes keep their own Next links, which the
                // loop below follows from n to the head.
                n.Prev.Next = _head;
                _head.Prev = n.Prev;
                while(n != _head)
                {
                    // Every stale node must also be in the dictionary, otherwise the structure is
                    // reported as corrupted.
                    if(!_items.Remove(n.Key))
                    {
                        throw new IllegalStateException("Corrupted LRU structure");
                    }

                    _size--;
                    // Next is read after Release, so Release must leave the node's links intact.
                    n.Release();
                    n = n.Next;
                }
            }
        }

        public void Clear()
        {
            lock(this)
            {
                // Releases every item from newest to oldest, then resets the ring, the count and
                // the dictionary together.
                for(Node<K> n = _head.Next; n != _head; n = n.Next)
                {
                    n.Release();
                }

                _head.Next = _head.Prev = _head;
                _size = 0;
                _items.Clear();
            }
        }

        public void Remove(K key)
        {
            lock(this)
            {
                Node<K> n;
                if(_items.TryGetValue(key, out n))
                {
                    Remove(n);
                }
            }
        }

        /// <summary>
        /// Callers must already hold the lock and pass a node that is in the ring.
        /// </summary>
        private void Remove(Node<K> n)
        {
            n.Prev.Next = n.Next;
            n.Next.Prev = n.Prev;
            _items.Remove(n.Key);
            _size--;
            n.Release();
        }

        private void AddFirst(Node<K> n)
        {
            LinkAfterHead(n);
            _items.Add(n.Key, n);
            _size++;
            // The touch stamps the new item with the time that RemoveStale later compares.
            n.Touch();
        }

        private void LinkAfterHead(Node<K> n)
        {
            n.Next = _head.Next;
            n.Prev = _head;
            _head.Next.Prev = n;
            _head.Next = n;
        }

        /// <summary>
        /// Public and locking on its own, so a caller can mark an item as used. Get calls it while
        /// already holding the lock, which works because Monitor locks are reentrant. A node whose
        /// key is no longer cached is ignored, and the dictionary's node for that key is the one
        /// moved to the front.
        /// </summary>
        public void Touch(Node<K> n)
        {
            lock(this)
            {
                Node<K> from;
                if(!_items.TryGetValue(n.Key, out from))
                {
                    return;
                }

                from.Prev.Next = from.Next;
                from.Next.Prev = from.Prev;
                LinkAfterHead(from);
                from.Touch();
            }
        }

        /// <summary>
        /// Fails if the ring holds more nodes than _size, holds a node whose key is not in the
        /// dictionary, or holds fewer nodes than _size.
        /// </summary>
        internal bool IsConsistent()
        {
            lock(this)
            {
                int i = 0;
                for(Node<K> n = _head.Next; n != _head; n = n.Next)
                {
                    if(i++ == _size)
                    {
                        return false;
                    }
                    if(!_items.ContainsKey(n.Key))
                    {
                        return false;
                    }
                }
                return i == _size;
            }
        }

        /// <summary>
        /// Base for both the items and the head. Next, Prev and LastTouched are set only by the
        /// cache, and the head's key is never put into the dictionary.
        /// </summary>
        public abstract class Node<L>
        {
            internal Node<L> Next { get; set; }
            internal Node<L> Prev { get; set; }

            internal long LastTouched { get; private set; }

            internal void Touch()
            {
                LastTouched = DateTime.UtcNow.Ticks;
            }

            public abstract K Key { get; }
            public abstract void Release();
        }

        /// <summary>
        /// CreateHead is called once, in the constructor; CreateItem is called for each key that
        /// Get does not find.
        /// </summary>
        public interface Factory<U, V> where V : Node<U>
        {
            V CreateItem(U key);
            V CreateHead();
        }
    }
}
