/* Gathers the copies the duplicate scan reports, from whatever thread the reports come on. */
using System.Collections.Generic;
using Services.Utilss;

namespace Services.DuplicateFileScan
{
    public class DuplicateCollector
    {
        private readonly List<FindDataInfo> _files = new List<FindDataInfo>();

        public void Add(IEnumerable<FindDataInfo> files)
        {
            if (files == null) return;
            lock (_files) _files.AddRange(files);
        }

        public int Count
        {
            get { lock (_files) return _files.Count; }
        }

        public List<FindDataInfo> Snapshot()
        {
            lock (_files) return new List<FindDataInfo>(_files);
        }
    }
}
