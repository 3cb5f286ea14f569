/*
 * Tracks install progress: InstallFileLedger adds up the bytes seen for expected files and
 * compares them with the expected total, and InstallHealth turns those counts and the elapsed time
 * into a percentage and a time estimate.
 */
namespace TelleMex.Core;
public sealed record InstallHealth(long Bytes,long Total,TimeSpan Elapsed,TimeSpan Idle,bool CpuActive,string LastLine)
{
 public double? Percent=>Total>0&&Bytes>0?Math.Min(100,Bytes*100.0/Total):null;
 /// <summary>
 /// Extrapolates the average rate so far; for example, 250 of 1000 bytes after 10 s leaves 30 s,
 /// and the estimate is capped at one day.
 /// </summary>
 public TimeSpan? Remaining=>Bytes>0&&Bytes<Total?TimeSpan.FromSeconds(Math.Min(86400,(Total-Bytes)*Elapsed.TotalSeconds/Bytes)):null;
}
public sealed class InstallFileLedger
{
 IReadOnlyDictionary<string,long> expected;
 readonly System.Collections.Concurrent.ConcurrentDictionary<string,long>observed=new(StringComparer.OrdinalIgnoreCase);
 public InstallFileLedger(IReadOnlyDictionary<string,long>expected){this.expected=expected;}
 public long Total=>expected.Values.Sum();
 public long Bytes=>observed.Values.Sum();
 public void Observe(string path,long length){
  foreach(var item in expected)
   if(path.Replace('/','\\').EndsWith(@"\"+item.Key.Replace('/','\\'),StringComparison.OrdinalIgnoreCase)){
    // Sizes are clamped to the expected length and only ever grow, so repeated or shrinking
    // reports never lower Bytes.
    var size=Math.Clamp(length,0,item.Value); observed.AddOrUpdate(item.Key,size,(_,old)=>Math.Max(old,size)); return;
   }
 }
}
