/*
 * Builds one conflict row with one slot per device short ID, in the given order. Each slot holds a
 * view model of that device's entry, or null when the device has none. The sync policy may then
 * preselect one entry: local priority uses the first ID's entry, server priority uses an entry
 * from the remaining IDs, and each of these applies only when exactly one entry qualifies. Any
 * other policy picks the most recently modified entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using SyncMetaData;
using SyncMetaData.Metadata;

using SyncModel;
using SyncModel.Client;

namespace SyncViewModel
{
    public class ConflictItem : ViewModelBase
    {
        public ConflictItem(List<int> shortIDList, ObservableCollection<MergeDataEntry> conflict, SyncPolicy sp, SyncTaskItem sti)
        {
            foreach (var id in shortIDList)
            {
                MergeDataEntryViewModel meiVM = null;
                // When several entries share the ID, the last one wins, so each ID fills exactly
                // one slot.
                foreach (var con in conflict)
                {
                    if (con.deviceShortID == id)
                    {
                        meiVM = new MergeDataEntryViewModel(con, sti);
                    }
                }
                if (meiVM != null)
                {
                    MergeDataEntryCol.Add(meiVM);
                }
                else
                {
                    // A null slot keeps the positions aligned with shortIDList, so column k always
                    // belongs to shortIDList[k].
                    MergeDataEntryCol.Add(null);
                }
            }

            // Keeps every ID after the first. For IDs [1,2,3,4] this gives [2,3,4].
            List<int> clientIDList = new List<int>();
            for (int i = 1; i < shortIDList.Count; i++)
            {
                clientIDList.Add(shortIDList[i]);
            }
            
            switch (sp)
            {
                case SyncPolicy.LocalPriority: 
                    // A preselection happens when exactly one slot qualifies.
                    var q1 = MergeDataEntryCol.Where(c => c != null && c.shortID == shortIDList[0]);
                    if (q1.Count() == 1)
                    {
                        SelectedEntry = q1.ElementAt(0);
                        return;
                    }
                    // With zero or several candidates, break leaves SelectedEntry unset for the
                    // user to choose.
                    break;
                case SyncPolicy.ServerPriority:
                    var q2 = MergeDataEntryCol.Where(c => c != null && clientIDList.Contains(c.shortID));
                    if (q2.Count() == 1)
                    { 
                        SelectedEntry = q2.ElementAt(0);
                        return;
                    }
                    break;
                default:
                    // The comparison is strict, so ties keep the earlier slot: with times t1 < t2
                    // = t3 the second slot is chosen. When every slot is null, nothing is
                    // selected.
                    DateTime mostNewTime = DateTime.MinValue;
                    foreach (var elm in MergeDataEntryCol)
                    {
                        if (elm != null && elm.LastModifyTime > mostNewTime)
                        {
                            mostNewTime = elm.LastModifyTime;
                            SelectedEntry = elm;
                        }
                    }
                    break;
            }
        }

        private ObservableCollection<MergeDataEntryViewModel> _mergeDataEntryCol;
        public ObservableCollection<MergeDataEntryViewModel> MergeDataEntryCol
        {
            get
            {
                if (_mergeDataEntryCol == null)
                {
                    _mergeDataEntryCol = new ObservableCollection<MergeDataEntryViewModel>();
                }
                return _mergeDataEntryCol;
            }
        }
        private MergeDataEntryViewModel _selectEntry;
        public MergeDataEntryViewModel SelectedEntry
        {
            get
            {
                return _selectEntry;
            }
            set
            {
                _selectEntry = value;
                OnPropertyChanged("SelectedEntry");
            }
        }
    }
}
