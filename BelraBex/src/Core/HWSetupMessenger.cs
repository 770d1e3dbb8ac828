/*
 * Scripts the server installer's wizard from code. It finds child controls with FindWindowEx and
 * sends them Win32 click, button-state, check and set-text messages, so each wizard page can be
 * answered without user input. Methods that take the parent handle, class and title find the setup
 * window again on every call. The role and directory setters instead work under the panel handle
 * returned by GetRoleSelectWindowHandle or GetDataStoreSettingWindowHandle, so that lookup must
 * run first. Controls are found by caption text or by sibling position, and no lookup result is
 * checked, so a missing control leaves IntPtr.Zero flowing into the later calls.
 */
using BelraBex.Core.bean;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BelraBex.Core
{
    /// <summary>
    /// 用于向服务端安装包安装窗体发送消息，以达到由我们代码直接控制安装过程的目的
    /// </summary>
    class HWSetupMessenger
    {
        /// <summary>
        /// Class-wide log4net logger keyed to this type. The accelerator and admin role setters
        /// write their empty-roles error through it before throwing.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region 发送安装时与GUI交互的消息
        /// <summary>
        /// 安装创建虚拟机流程的第1个窗口：列表框选择【安装创建虚拟机】发送消息
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendClickMessageOnInstallListBoxWin(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            //获取ListBox窗体
            string childControlClass = "ListBox";

            //依次遍历各个ListBox子窗口并发送点击消息
            IntPtr installListBoxwndh = IntPtr.Zero;
            // With IntPtr.Zero as the child-after handle, FindWindowEx returns the first ListBox
            // child. Each later call passes the previous handle to step to the next ListBox
            // sibling, so the five clicks land on the five ListBoxes in the window's child order.
            installListBoxwndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass, null);
            //install host
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONDOWN, IntPtr.Zero, "0");
            // SendMessage returns only after the control has handled the message, so each down/up
            // pair is processed before the next sibling is looked up. If a lookup finds no further
            // ListBox it yields IntPtr.Zero. The following lookup then starts after IntPtr.Zero
            // and begins again from the first ListBox.
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, "0");
            //get next child handle
            installListBoxwndh = HWWin32API.FindWindowEx(revitServerSetupWndh, installListBoxwndh, childControlClass, null);
            //install accelerator
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONDOWN, IntPtr.Zero, "0");
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, "0");
            //get next child handle
            installListBoxwndh = HWWin32API.FindWindowEx(revitServerSetupWndh, installListBoxwndh, childControlClass, null);
            //install admin
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONDOWN, IntPtr.Zero, "0");
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, "0");
            //get next child handle
            installListBoxwndh = HWWin32API.FindWindowEx(revitServerSetupWndh, installListBoxwndh, childControlClass, null);
            //install cm
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONDOWN, IntPtr.Zero, "0");
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, "0");
            //get next child handle
            installListBoxwndh = HWWin32API.FindWindowEx(revitServerSetupWndh, installListBoxwndh, childControlClass, null);
            //install create vm
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONDOWN, IntPtr.Zero, "0");
            HWWin32API.SendMessage(installListBoxwndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, "0");
        }

        /// <summary>
        /// 同意安装服务端安装协议发送消息
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendClickMessageOnIAcceptButtion(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);

            //1, accept button
            string childControlClass = "Button";
            // The accept control is matched by class Button and its exact caption text. A control
            // with any other caption is not found, and the lookup yields IntPtr.Zero.
            string childControlText = "我接受";
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass, childControlText);
            // Brings the control's window to the foreground before the mouse messages are posted.
            // Posted messages are queued and handled later by the installer's own thread.
            HWWin32API.SetForegroundWindow(controlWndh);
            // The button-down and button-up are posted and return at once, while the BM_SETSTATE
            // and BM_SETCHECK calls between them are sent and wait for handling. The control may
            // therefore handle these messages in a different order from the calls.
            HWWin32API.PostMessage(controlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            HWWin32API.SendMessage(controlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
            // BM_SETCHECK with 1 marks the control checked directly, so the accepted state is set
            // even when the simulated click alone does not toggle it.
            HWWin32API.SendMessage(controlWndh, HWWin32API.BM_SETCHECK, new IntPtr(1), "0");
            // Queued after the button-down, so the two form one click once the installer's thread
            // reads its queue.
            HWWin32API.PostMessage(controlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);

            //2, next step button
            string childControlClass2 = "Button";
            string childControlText2 = "下一步";
            IntPtr controlWndh2 = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass2, childControlText2);
            // The next button is only enabled here (WM_ENABLE alone would just notify it); it is
            // not clicked. Advancing to the next page is left to
            // SendClickMessageOnNextStepButtionAfterIAccept.
            HWWin32API.EnableWindow(controlWndh2, true);
        }

        /// <summary>
        /// 有些时候点击【同意安装服务端安装协议】按钮不管用
        /// 这时候需要自己主动点击【下一步】按钮，以（进入主机/加速器/管理员/群集管理器角色选择界面
        /// 然后发送代码消息以自动化安装的流程
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendClickMessageOnNextStepButtionAfterIAccept(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);

            //next step button
            string childControlClass2 = "Button";
            string childControlText2 = "下一步";
            // Finds the setup window and its Next button again on every call, so this can run on
            // its own after SendClickMessageOnIAcceptButtion has enabled that button.
            IntPtr controlWndh2 = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass2, childControlText2);
            // Uses the same click sequence as the other buttons in this class: a queued
            // button-down, a synchronous BM_SETSTATE 1 to draw it pressed, and a queued button-up.
            // Unlike the accept control, no BM_SETCHECK is sent.
            HWWin32API.PostMessage(controlWndh2, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            HWWin32API.SendMessage(controlWndh2, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
            HWWin32API.PostMessage(controlWndh2, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// 修改安装路径
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="installPath"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendInstallPathSettingMessage(IntPtr revitServerSetupParentWndh, string installPath, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            //change path for installation,send message
            string childControlClass = "Edit";
            // Takes the first Edit child of the setup window. The page showing the install path
            // must therefore be current, and its path box must come before any other Edit in child
            // order.
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass, null);
            // WM_SETTEXT replaces the whole content of the box with installPath and returns after
            // the control has handled it.
            HWWin32API.SendMessage(controlWndh, HWWin32API.WM_SETTEXT, IntPtr.Zero, installPath);
        }

        /// <summary>
        /// 发送展开服务端安装程序显示详细UI的命令
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendUnfoldSettingWindowMessage(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            // Locates the setup window again; every lookup below runs relative to this handle.
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            // An empty title matches only children whose window text is empty, while null would
            // match any text. Each sibling walk below therefore skips captioned controls.
            string childControlTitle = "";
            //get server role setting window handle
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, null, childControlTitle);
            // Together with the lookup above, these twelve calls walk to the thirteenth untitled
            // child of the setup window, which is taken as the settings container.
            // GetRoleSelectWindowHandle and GetDataStoreSettingWindowHandle use the same
            // thirteen-step walk.
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);

            //click to unfold the setting window,then we send message to control window to do mocker choose
            IntPtr childControlWndh = HWWin32API.FindWindowEx(controlWndh, IntPtr.Zero, null, null);
            // Both mouse messages are only posted, so the lookups that follow run without waiting
            // for the expansion to be handled.
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);

            // Three more steps reach the container's fourth child. The first child of that one
            // holds the role checkboxes, including the one captioned 主机 that is looked up next.
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            IntPtr childChildControlWndh = HWWin32API.FindWindowEx(childControlWndh, IntPtr.Zero, null, null);
            IntPtr hostControlWndh = HWWin32API.FindWindowEx(childChildControlWndh, IntPtr.Zero, "Button", "主机");
            //取消安装主机角色：只有勾选着（BM_GETCHECK为1）才点击，没勾选时点击反而会勾选上
            if (HWWin32API.SendMessage(hostControlWndh, HWWin32API.BM_GETCHECK, new IntPtr(0), "0") == 1)
            {
                HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                // The down and up are posted and return at once, so the host box may still read
                // checked when this method returns.
                HWWin32API.SendMessage(hostControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
                HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// 获取进入角色选择界面（此界面角色都是初始状态未选择的状态）服务端安装窗体的句柄
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static IntPtr GetRoleSelectWindowHandle(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);

            // An empty title matches only untitled children, so the thirteen lookups below count
            // untitled siblings exactly as SendUnfoldSettingWindowMessage does.
            string childControlTitle = "";
            //获取角色选择（主机/加速器/管理员/群集管理器）界面容器的句柄
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);

            //展示详情界面的这个按钮
            IntPtr childControlWndh = HWWin32API.FindWindowEx(controlWndh, IntPtr.Zero, null, null);
            // Clicks the expand button with posted messages, which return before the installer
            // handles them.
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);

            // Steps to the container's fourth child. Its first child, returned below, is the panel
            // in which the role setters look up their checkboxes by caption.
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);

            // Returns IntPtr.Zero when this last lookup finds no child; callers get no other sign
            // that the walk failed.
            return HWWin32API.FindWindowEx(childControlWndh, IntPtr.Zero, null, null);
        }

        /// <summary>
        /// 安装模型服务器主机角色
        /// </summary>
        /// <param name="roleSelectWindowHandle"></param>
        /// <param name="roles">设置是否安装模型服务器主机角色</param>
        public static void SendSelectInstallHostRoleMessage(IntPtr roleSelectWindowHandle, HashSet<RevitServerRole> roles)
        {
            // A null or empty role set throws before any window is touched, so callers must pass
            // at least one role even when the host role is not among them. This setter throws
            // without logging.
            if (roles == null || roles.Count == 0)
            {
                throw new Exception("红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（至少需要指定一个revit server角色）！");
            }

            IntPtr hostControlWndh = HWWin32API.FindWindowEx(roleSelectWindowHandle, IntPtr.Zero, "Button", "主机");
            // BM_GETCHECK returns 0 when unchecked and 1 when checked. Any other value leaves the
            // box as it is, since neither branch below acts on it.
            int ret = HWWin32API.SendMessage(hostControlWndh, HWWin32API.BM_GETCHECK, new IntPtr(0), "0");

            // A click toggles the box, so it is clicked only when its current state differs from
            // the wanted one. Example: with roles = {Accelerator} and a reading of 1, the else
            // branch clicks once to clear it. With roles = {Host} and a reading of 1, nothing is
            // sent.
            if (roles.Contains(RevitServerRole.Host))
            {
                if (ret == 0)
                {
                    // The check state flips when the installer's thread handles the queued click,
                    // not when this call returns.
                    HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    HWWin32API.SendMessage(hostControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
                    HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else
            {
                if (ret == 1)
                {
                    HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    // The clearing branch sends BM_SETSTATE 0, while the selecting branch sends 1.
                    HWWin32API.SendMessage(hostControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(0), "0");
                    HWWin32API.PostMessage(hostControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// 安装模型服务器加速器角色
        /// </summary>
        /// <param name="roleSelectWindowHandle"></param>
        /// <param name="roles"></param>
        public static void SendSelectInstallAcceleratorRoleMessage(IntPtr roleSelectWindowHandle, HashSet<RevitServerRole> roles)
        {
            string exceptionInfo = "";
            // Same guard as in the host setter, but here the message is logged through logger
            // before it is thrown.
            if (roles == null || roles.Count == 0)
            {
                exceptionInfo = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（至少需要指定一个revit server角色）！";
                logger.Error(exceptionInfo);
                throw new Exception(exceptionInfo);
            }
            IntPtr acceleratorControlWndh = HWWin32API.FindWindowEx(roleSelectWindowHandle, IntPtr.Zero, "Button", "加速器");
            // Looks up the accelerator box by its caption under the role panel and reads its check
            // state the same way the host setter does.
            int ret = HWWin32API.SendMessage(acceleratorControlWndh, HWWin32API.BM_GETCHECK, new IntPtr(0), "0");

            // Clicks only on a mismatch. If the role is wanted and the box reads unchecked (0),
            // one click selects it. If the role is unwanted and the box reads checked (1), one
            // click clears it. A matching state sends nothing.
            if (roles.Contains(RevitServerRole.Accelerator))
            {
                if (ret == 0)
                {
                    HWWin32API.PostMessage(acceleratorControlWndh,HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    HWWin32API.SendMessage(acceleratorControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
                    HWWin32API.PostMessage(acceleratorControlWndh,HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else
            {
                if (ret == 1)
                {
                    HWWin32API.PostMessage(acceleratorControlWndh,HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    HWWin32API.SendMessage(acceleratorControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(0), "0");
                    HWWin32API.PostMessage(acceleratorControlWndh ,HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// 安装模型服务器管理员角色
        /// </summary>
        /// <param name="roleSelectWindowHandle"></param>
        /// <param name="roles"></param>
        public static void SendSelectInstallAdminRoleMessage(IntPtr roleSelectWindowHandle, HashSet<RevitServerRole> roles)
        {
            string exceptionInfo = "";
            if (roles == null || roles.Count == 0)
            {
                exceptionInfo = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（至少需要指定一个revit server角色）！";
                logger.Error(exceptionInfo);
                throw new Exception(exceptionInfo);
            }
            // The admin box is found by its caption under the role panel. The rest mirrors the
            // accelerator setter, including the logged empty-roles error.
            IntPtr adminControlWndh = HWWin32API.FindWindowEx(roleSelectWindowHandle, IntPtr.Zero, "Button", "管理员");
            int ret = HWWin32API.SendMessage(adminControlWndh, HWWin32API.BM_GETCHECK, new IntPtr(0), "0");

            // Example: roles = {Host, Admin} with this box unchecked (0) gives one click to select
            // it. roles = {Host} with the box checked (1) gives one click to clear it.
            if (roles.Contains(RevitServerRole.Admin))
            {
                if (ret == 0)
                {
                    HWWin32API.PostMessage(adminControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    HWWin32API.SendMessage(adminControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
                    HWWin32API.PostMessage(adminControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else
            {
                if (ret == 1)
                {
                    HWWin32API.PostMessage(adminControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
                    HWWin32API.SendMessage(adminControlWndh, HWWin32API.BM_SETSTATE, new IntPtr(0), "0");
                    HWWin32API.PostMessage(adminControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// 获取数据存储设置界面的句柄
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static IntPtr GetDataStoreSettingWindowHandle(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            //get the data store setting panel container's handle
            string childControlTitle = "";
            // Repeats the thirteen-step walk over untitled children used by the role-panel lookup,
            // so it lands on the thirteenth untitled child of the setup window as that lookup
            // does.
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);
            controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, controlWndh, null, childControlTitle);

            // The container's first child is clicked to expand the details. The clicks are posted,
            // so they return before being handled.
            IntPtr childControlWndh = HWWin32API.FindWindowEx(controlWndh, IntPtr.Zero, null, null);
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            HWWin32API.PostMessage(childControlWndh, HWWin32API.WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);

            // Moves to the container's fourth child, as GetRoleSelectWindowHandle does.
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);
            childControlWndh = HWWin32API.FindWindowEx(controlWndh, childControlWndh, null, null);

            IntPtr childChildControlWndh = HWWin32API.FindWindowEx(childControlWndh, IntPtr.Zero, null, null);
            // GetRoleSelectWindowHandle returns the fourth child's first child, but this returns
            // its second child. The cache and store setters look for their Edit boxes under it.
            IntPtr childChildChildControlWndh = HWWin32API.FindWindowEx(childControlWndh, childChildControlWndh, null, null);
            return childChildChildControlWndh;
        }

        /// <summary>
        /// 设置模型cache目录
        /// </summary>
        /// <param name="dataStoreSettingWindowHandle"></param>
        /// <param name="cacheDir"></param>
        public static void SendModelCacheDirectorySettingMessage(IntPtr dataStoreSettingWindowHandle, string cacheDir)
        {
            // The cache directory box is the first Edit under the data-store panel; the store
            // setter skips this one to reach the second.
            IntPtr editControlWndh = HWWin32API.FindWindowEx(dataStoreSettingWindowHandle, IntPtr.Zero, "Edit", null);
            //设置cache目录
            HWWin32API.SendMessage(editControlWndh, HWWin32API.WM_SETTEXT, IntPtr.Zero, cacheDir);
        }

        /// <summary>
        /// 设置模型store目录
        /// </summary>
        /// <param name="dataStoreSettingWindowHandle"></param>
        /// <param name="storeDir"></param>
        public static void SendModeStoreDirectorySettingMessage(IntPtr dataStoreSettingWindowHandle, string storeDir)
        {
            // Finds the first Edit only to use it as the child-after handle, so the next lookup
            // returns the second Edit, which receives the store directory.
            IntPtr editControlWndh = HWWin32API.FindWindowEx(dataStoreSettingWindowHandle, IntPtr.Zero, "Edit", null);

            //store dir
            IntPtr editControl2Wndh = HWWin32API.FindWindowEx(dataStoreSettingWindowHandle, editControlWndh, "Edit", null);
            //设置store目录
            HWWin32API.SendMessage(editControl2Wndh, HWWin32API.WM_SETTEXT, IntPtr.Zero, storeDir);
        }

        /// <summary>
        /// 发送开始安装服务器的命令
        /// </summary>
        /// <param name="revitServerSetupParentWndh"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void SendClickMessageOnInstallButton(IntPtr revitServerSetupParentWndh, string revitServerSetupClass, string revitServerSetupTitle)
        {
            //获取IntPtr revit server setup窗口
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            //获取【安装】按钮句柄
            string childControlClass = "Button";
            // Matched by exact caption, so the lookup yields IntPtr.Zero if no button with this
            // caption is on the current page.
            string childControlText = "安装";
            IntPtr controlWndh = HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, childControlClass, childControlText);
            //do install   
            HWWin32API.PostMessage(controlWndh, HWWin32API.WM_LBUTTONDOWN, new IntPtr(1), IntPtr.Zero);
            // Draws the button pressed between the queued down and up messages, the same sequence
            // used for the Next button.
            HWWin32API.SendMessage(controlWndh, HWWin32API.BM_SETSTATE, new IntPtr(1), "0");
            HWWin32API.PostMessage(controlWndh, HWWin32API.WM_LBUTTONUP, new IntPtr(0), IntPtr.Zero);
        }
        #endregion

    }
}
