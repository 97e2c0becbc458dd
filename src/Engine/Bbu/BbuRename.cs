/*
 * Renames each file returned by BbuJob.Collect so that its name starts with the channel read from
 * its BBU model. Every rename or skip is reported, and the count of moved files is returned.
 */
namespace CellTool.Engine.Bbu;

/// <summary>「重命名」：把表里的通道号放到文件名前面，一个文件夹的 BBU 表就按通道排好。</summary>
public static class BbuRename
{
    public static int Run(string folder, Action<string>? live)
    {
        int renamed = 0;
        foreach (var f in BbuJob.Collect(folder))
        {
            var name = Path.GetFileName(f);
            try
            {
                var channel = BbuModel.Load(f, new BbuOptions(), null).Channel;
                // A missing channel or an existing target throws inside the try, so that file is
                // skipped with the message and the loop goes on.
                if (channel.Length == 0) throw new Exception("没有通道号");
                // A name that already has the prefix is left alone, so a second run over the same
                // folder renames nothing.
                if (name.StartsWith(channel + "_", StringComparison.Ordinal)) continue;
                var target = Path.Combine(Path.GetDirectoryName(f)!, channel + "_" + name);
                if (File.Exists(target)) throw new Exception("新文件名已存在：" + Path.GetFileName(target));
                File.Move(f, target);
                live?.Invoke(name + " -> " + Path.GetFileName(target));
                renamed++;
            }
            catch (Exception ex)
            {
                live?.Invoke("  跳过 " + name + "  ->  " + ex.Message);
            }
        }
        return renamed;
    }
}
