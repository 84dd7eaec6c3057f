/*
 * Groups spatial objects in a list that acts as one area for point hit-tests, with overridable
 * setup and teardown hooks.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial {

    public class SpatialObjectList : List<ISpatialObject> {

        public SpatialObjectList(params ISpatialObject[] objects) {
            for (int i = 0; i < objects.Length; i++) {
                Add(objects[i]);
            }
        }

        public virtual void Init(Sample sample) {
            // does nothing here
        }

        /// <summary>
        /// True if any member contains the point; false for an empty list.
        /// </summary>
        public bool Contains(int x, int y) {
            for (int i = 0; i < Count; i++) {
                if (this[i].Contains(x, y)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empties the list without calling the members' own CleanUp.
        /// </summary>
        public virtual void CleanUp() {
            Clear();
        }

    }
}
