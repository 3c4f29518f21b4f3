/*
 * Shows this plugin's toolbar file and hides panels that belong to a fixed list of other toolbar
 * files. Before Rhino 8, both jobs toggle group visibility on the ToolbarFile. From Rhino 8 on,
 * both use reflection to reach internal Rhino.UI tab-panel types, find the loaded panel collection
 * that holds a given toolbar id, and call its Show(RhinoDoc,bool) method. Show keeps the
 * collection it finds in a static field, so later calls skip the search until Rhino disposes that
 * panel.
 */
using System;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.UI;

namespace TopNotch
{
    internal static class NativeToolbar
    {
        /// <summary>
        /// Panel collection last used by Show. It is reused while its IsDisposed property reads
        /// false and reset to null otherwise. It is shared across calls for as long as the plugin
        /// is loaded.
        /// </summary>
        static object collection;

        /// <summary>
        /// Hides panels of toolbar files whose Id is in the hard-coded list. Any exception is
        /// caught and written to the command line, so a failure never reaches the caller.
        /// </summary>
        internal static void HideLegacy(ToolbarFile current)
        {
            try
            {
                Guid[] old=
                {
                    Guid.Parse("ad263ed5-04bd-48b6-b87e-d75d5c33396f"),Guid.Parse("79dc9d2b-cef6-4084-9c60-0f367d839e44"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1300"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1400"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1430"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1440"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1450"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1460"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1470"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1480"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1490"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1500"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1510"),
                    Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1520"),Guid.Parse("bd4949fb-03e7-4b09-a917-f83ac2fd1530")
                };
                foreach(ToolbarFile file in RhinoApp.ToolbarFiles)
                {
                    // The current file is skipped even if its Id is in the list, so this pass
                    // never hides it.
                    if(file.Id==current.Id)continue;
                    if(!old.Contains(file.Id))continue;
                    // Before version 8, hiding every group of the file is enough; the reflection
                    // path below runs only on 8 and later.
                    if(RhinoApp.ExeVersion<8)
                    {
                        for(int k=0;k<file.GroupCount;k++)file.GetGroup(k).Visible=false;
                        continue;
                    }
                    Assembly ui=AppDomain.CurrentDomain.GetAssemblies().LastOrDefault(x=>x.GetName().Name=="Rhino.UI");
                    if(ui==null)continue;
                    BindingFlags s=BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
                    BindingFlags i=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
                    Type collections=ui.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollections");
                    Type panel=ui.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollection");
                    // If the assembly or either internal type is not found under these names, this
                    // file is skipped instead of raising an error.
                    if(collections==null||panel==null)continue;
                    // TabPanelCollection没有对外公开的Hide方法，只读取已加载面板并在存活时用Rhino.UI的
                    // 官方隐藏路径操作。这里不创建新面板，也不保存用户的Rhino工作空间或注册表设置。
                    object all=collections.GetProperty("Collections",s).GetValue(null,null);
                    // Collections is read through its Values property only, as an untyped sequence
                    // of panel collections.
                    System.Collections.IEnumerable values=(System.Collections.IEnumerable)all.GetType().GetProperty("Values").GetValue(all,null);
                    foreach(object candidate in values)
                    {
                        if((bool)panel.GetProperty("IsDisposed",i).GetValue(candidate,null))continue;
                        // Only collections that hold exactly one toolbar are hidden; a collection
                        // with more toolbars is left as it is.
                        if((int)panel.GetProperty("ToolBarCount",i).GetValue(candidate,null)!=1)continue;
                        for(int j=0;j<file.ToolbarCount;j++)
                        {
                            // A collection is hidden when any toolbar of this file is found in it
                            // by the pair (file id, toolbar id). Calling Show with false is the
                            // hide call.
                            if(panel.GetMethod("ToolBarItemFromId",i).Invoke(candidate,new object[]{file.Id,file.GetToolbar(j).Id})==null)continue;
                            MethodInfo hide=panel.GetMethod("Show",i,null,new[]{typeof(RhinoDoc),typeof(bool)},null);
                            hide.Invoke(candidate,new object[]{RhinoDoc.ActiveDoc,false});
                        }
                    }
                }
            }
            catch(Exception ex){RhinoApp.WriteLine("旧工具栏未能自动隐藏：{0}",ex.Message);}
        }
        /// <summary>
        /// Shows the given toolbar file and returns Rhino's success flag. It returns false when
        /// there is nothing to show or a needed reflected member is missing. Unlike HideLegacy,
        /// this method does not catch exceptions from the reflected calls.
        /// </summary>
        internal static bool Show(ToolbarFile file)
        {
            // Rhino 8 会把同一个 .rui 派生成多个名为 Off/On 的工具栏；对整列表进行
            // 布尔汇总会残留隐藏副本。这里使用 Rhino 本身的精确工具栏集合方法。
            if(RhinoApp.ExeVersion<8)
            {
                for(int k=0;k<file.GroupCount;k++)file.GetGroup(k).Visible=true;
                // Before Rhino 8, the result is true only when the file had at least one group to
                // make visible.
                return file.GroupCount>0;
            }
            Assembly ui=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Rhino.UI");
            // A file with no toolbars returns false here, because the lookups below use toolbar 0
            // as the file's key.
            if(ui==null||file.ToolbarCount==0)return false;
            BindingFlags s=BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
            BindingFlags i=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
            Type controller=ui.GetType("Rhino.UI.Internal.TabPanels.ToolBarFileController");
            Type panel=ui.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollection");
            if(controller==null||panel==null)return false;
            // A cached collection that Rhino has disposed is dropped, so the search below runs
            // again.
            if(collection!=null&&(bool)panel.GetProperty("IsDisposed",i).GetValue(collection,null))collection=null;
            if(collection==null)
            {
                // 重启插件后缓存已经为空，用反射读取Rhino.UI的已加载集合，不用名称猜。
                Type collections=ui.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollections");
                if(collections!=null)
                {
                    PropertyInfo prop=collections.GetProperty("Collections",s);
                    object all=prop==null?null:prop.GetValue(null,null);
                    if(all!=null)
                    {
                        System.Collections.IEnumerable values=(System.Collections.IEnumerable)all.GetType().GetProperty("Values").GetValue(all,null);
                        MethodInfo find=panel.GetMethod("ToolBarItemFromId",i);
                        // Each live collection that contains toolbar 0 of this file is cached in
                        // turn. The loop stops at the first one whose State for the active
                        // document reports IsDocked; if none is docked, the last match stays
                        // cached.
                        foreach(object candidate in values)
                        {
                            if((bool)panel.GetProperty("IsDisposed",i).GetValue(candidate,null))continue;
                            if(find.Invoke(candidate,new object[]{file.Id,file.GetToolbar(0).Id})==null)continue;
                            collection=candidate;
                            MethodInfo state=panel.GetMethod("State",i,null,new[]{typeof(RhinoDoc)},null);
                            object old=state.Invoke(candidate,new object[]{RhinoDoc.ActiveDoc});
                            if(old!=null&&(bool)old.GetType().GetProperty("IsDocked",i).GetValue(old,null))break;
                        }
                    }
                }
                // When no loaded collection holds the toolbar, ToolBarFileController.ShowToolBar
                // is asked for one. Its return value becomes the cache and may be null, which the
                // check below handles.
                if(collection==null)
                {
                    MethodInfo show=controller.GetMethod("ShowToolBar",s,null,new[]{typeof(RhinoDoc),typeof(Guid),typeof(Guid)},null);
                    if(show==null)return false;
                    collection=show.Invoke(null,new object[]{RhinoDoc.ActiveDoc,file.Id,file.GetToolbar(0).Id});
                }
            }
            if(collection==null)return false;
            // Rhino 只把第一个工具栏存成缓存；可停靠集合本身会显示整个多工具栏 .rui。
            MethodInfo method=panel.GetMethod("Show",i,null,new[]{typeof(RhinoDoc),typeof(bool)},null);
            if(method==null)return false;
            // The result is the bool returned by the collection's Show(doc, true).
            return(bool)method.Invoke(collection,new object[]{RhinoDoc.ActiveDoc,true});
        }
    }
}
