/*
 * Runs a Windows named-pipe command server. A fixed number of background tasks each create a pipe
 * instance, accept one client, read one JSON request line, check who sent it, run the command and
 * write back one JSON response. StartCommandServer queues Const.MaxServerInstances tasks through
 * RevivalCommandServer, which starts a replacement whenever a task ends unless Procedure.IsQuit is
 * set. QuitServer connects once per instance and sends the shutdown command, which makes each
 * receiving task leave its loop. Before dispatch, the request must name a file that is loaded in
 * the connecting process and passes DigitalSignature.Verify, and SessionService.SignatureFlag must
 * be true. Command execution across all tasks is serialized by a lock on GBusy.
 */
using System.Runtime.Versioning;
using static CommonUtil.StringExtensions;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using PribedexDigitalSignature;
using NorneTia;
using NorneTia.Model;
using NorneTia.Model.Command;
using Service.Sessions;

namespace Service.Commands
{
    /// <summary>
    /// コマンドサーバークラス
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class CommandServer
    {
        /// <summary>
        /// コマンドサーバー開始
        /// </summary>
        public static void StartCommandServer()
        {
            // Each RevivalCommandServer call only queues a task and returns, so this loop just
            // launches the listeners. If one call throws, the loop stops and later instances are
            // not started.
            try
            {
                //コマンド受付サーバーを4タスク動作
                for (int i = 0; i < Const.MaxServerInstances; i++)
                {
                    //コマンド受付サーバー起動
                    RevivalCommandServer();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller gets no sign that fewer
                // listeners are running than Const.MaxServerInstances.
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// コマンドサーバー停止
        /// </summary>
        public static void QuitServer()
        {
            // Each listening task leaves its loop after reading one shutdown line, so reaching
            // every listener takes Const.MaxServerInstances separate connections. Whether a
            // stopped task stays stopped depends on Procedure.IsQuit being true when its
            // continuation runs.
            try
            {
                //コマンド受付サーバー4タスクを停止
                for (int i = 0; i < Const.MaxServerInstances; i++)
                {
                    // The client opens the same pipe name the server tasks create, on the local
                    // machine.
                    using (NamedPipeClientStream pipeClient =
                        new NamedPipeClientStream(Const.CommandServerID))
                    {
                        // Blocks for at most Const.Timeout. On timeout it throws, the catch below
                        // logs it, and no further shutdown messages are sent in this loop.
                        pipeClient.Connect(Const.Timeout);
                        using (StreamWriter sw = new StreamWriter(pipeClient))
                        {
                            // WriteLine adds the line ending that the server's ReadLine needs in
                            // order to return the command text.
                            sw.WriteLine(Const.SystemShutdownCmd);
                            // Flush pushes the command through the pipe before the writer and pipe
                            // are disposed at the end of the using blocks.
                            sw.Flush();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure aborts the remaining shutdown messages and is only logged.
                SystemLog.WriteError(ex);
            }
        }

        //タスクカウンタ
        private static int _id = 1;

        /// <summary>
        /// コマンドサーバー再開処理
        /// </summary>
        private static void RevivalCommandServer()
        {
            // The task id is Interlocked.Increment(ref _id) - 1, so ids start at 1 and are never
            // reused. For example, with four instances the first tasks are Server-1 to Server-4,
            // and the first restart becomes Server-5. The continuation runs however the task ends.
            try
            {
                //サーバー処理
                Task.Factory.StartNew(() => ServerTask(Interlocked.Increment(ref _id) - 1)).ContinueWith(t =>
                {
                    // 停止処理 (Procedure.Terminate) 中は再開しない
                    if (Procedure.IsQuit)
                    {
                        // Returning here without starting a new task is the only way a listener
                        // stops for good. When IsQuit is false, a task that broke out on the
                        // shutdown command is started again.
                        return;
                    }
                    //エラー処理
                    if (t.Exception is null)
                    {
                        //サーバー再設定
                        SystemLog.WriteInfo("service server task finished");
                        // ServerTask catches its own exceptions, so both the shutdown break and an
                        // error inside its loop normally end up on this path and get a fresh
                        // listener.
                        RevivalCommandServer();

                    }
                    else
                    {
                        //サーバー再設定
                        SystemLog.WriteError($"service server task error {t.Exception}");
                        // The error path restarts exactly like the normal path; only the log level
                        // and message differ.
                        RevivalCommandServer();
                    }
                });
            }
            catch (Exception ex)
            {
                // Only a failure to schedule the task lands here. Exceptions thrown inside the
                // task reach the continuation instead.
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// コマンドサーバー実処理
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void ServerTask(int serverId)
        {
            // The id logged here is the one handed out by RevivalCommandServer, so restarts can be
            // told apart in the log.
            SystemLog.WriteInfo($"Server-{serverId} started.");

            // The try wraps the whole loop. Any exception not caught inside, such as one from pipe
            // creation, WaitForConnection, ReadLine or a write, ends this task and hands control
            // to the continuation.
            try
            {
                // Each pass serves exactly one connection. It creates a new pipe instance, reads
                // one request line, writes at most one reply, and disposes the instance before
                // looping.
                while (true)
                {
                    // パイプのセキュリティを設定
                    var pipeSecurity = new PipeSecurity();
                    // WorldSid is the Everyone group, so any local account can open the pipe for
                    // reading and writing. Which commands actually run is gated further down by
                    // the client-module and signature checks, not by this rule.
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    // Synchronize is granted with ReadWrite so that clients can wait on the pipe
                    // handle.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(sid,
                        PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
                    // The account the service runs under gets FullControl on the pipe it creates.
                    using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                    {
                        // User can be null for some identities. In that case only the Everyone
                        // rule is added.
                        SecurityIdentifier? serviceSid = currentIdentity.User;
                        if (serviceSid != null)
                        {
                            pipeSecurity.AddAccessRule(new PipeAccessRule(serviceSid,
                                PipeAccessRights.FullControl, AccessControlType.Allow));
                        }
                    }

                    // At most Const.MaxServerInstances instances can exist under this name. A
                    // creation beyond that fails with an exception, which ends this task through
                    // the outer catch. Message mode and 102400-byte in/out buffers are used.
                    // PipeOptions.Asynchronous does not affect the blocking WaitForConnection call
                    // below.
                    using (var pipeServer = NamedPipeServerStreamAcl.Create(Const.CommandServerID, PipeDirection.InOut,
                        Const.MaxServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous,
                        102400, 102400, pipeSecurity, HandleInheritability.None))
                    {
                        // クライアントからの接続を待つ
                        pipeServer.WaitForConnection();

                        // The reader and writer are not disposed themselves; the pipe they wrap is
                        // disposed when the using block ends.
                        StreamReader sr = new StreamReader(pipeServer);
                        StreamWriter sw = new StreamWriter(pipeServer);
                        // AutoFlush makes each Write reach the client at once. The reply is
                        // written once and the pipe is disposed right afterwards, so an unflushed
                        // buffer would be lost.
                        sw.AutoFlush = true;

                        //要求コマンドを取得
                        string? requestStr = sr.ReadLine();

                        //要求が空だったら何もしない
                        if (requestStr is null || requestStr.IsEmpty())
                        {
                            // An empty line, or a client that disconnects without sending
                            // (ReadLine returns null), gets no reply. The continue disposes this
                            // instance and creates a new one for the next client.
                            continue;
                        }

                        //サービス終了
                        if (requestStr.CompareNoCase(Const.SystemShutdownCmd))
                        {
                            //ログを残す
                            SystemLog.WriteInfo($"Server-{serverId} Quit!");
                            // Breaking ends the loop, disposes the pipe and returns normally from
                            // ServerTask. Whether this listener comes back is then decided in
                            // RevivalCommandServer by Procedure.IsQuit.
                            break;
                        }
                        // Declared outside the try so the checked request is still in scope for
                        // dispatch after the block.
                        CommandRequestBase? requestBase = null;
                        // The text is first read only as the base type, to get Command and
                        // ClientPath. Execute later deserializes the same text again as the
                        // command's own request type.
                        try
                        {
                            //コマンド要求を抽出
                            requestBase = JsonConvert.DeserializeObject<CommandRequestBase>(requestStr);
                            // JSON text such as "null" deserializes to null. Throwing sends it to
                            // the catch below, which replies with a default base response.
                            if (requestBase is null)
                            {
                                throw new Exception("CommandRequestBase is null.");
                            }

                            // 署名検証: ClientPath は接続元プロセスが読み込んでいるファイルであること
                            bool bResult = IsClientModule(pipeServer, requestBase.ClientPath) && DigitalSignature.Verify(requestBase.ClientPath);
                            // The per-request result and the service-wide
                            // SessionService.SignatureFlag must both be true. While the flag is
                            // false, every request is rejected here whatever its signature.
                            if (bResult != true || Service.Sessions.SessionService.SignatureFlag != true)
                            {
                                // The rejected path is logged as an error, unlike parse failures,
                                // which the catch below drops silently.
                                SystemLog.WriteError("Digital signature is incorrect. file=" + requestBase.ClientPath);
                                // The reply is a base response carrying the signature-error
                                // status, so the client can tell a rejected caller apart from a
                                // malformed request.
                                CommandResponseBase response = new CommandResponseBase();
                                response.CommandStatusAssembler(CommandStatus.PribedexSignatureError);
                                sw.Write(JsonConvert.SerializeObject(response));
                                // The command is not run. The pipe instance is disposed and the
                                // loop waits for the next client.
                                continue;
                            }
                        }
                        catch
                        {
                            //ここの処理が処理不可能ということはすでにstringへのキャスト処理に失敗している
                            //要求を無視する
                            string responseStr = JsonConvert.SerializeObject(new CommandResponseBase());
                            // Malformed JSON, a null request, and exceptions from the module or
                            // signature check all end here with a default CommandResponseBase. The
                            // exception itself is discarded without logging.
                            sw.Write(responseStr);
                            // The request is dropped without running a command, and this pipe
                            // instance is recycled.
                            continue;
                        }

                        //処理BGNログ出力要否：処理と処理終了の時だけ出力する
                        var responseStr2 = string.Empty;
                        // Only ScanRuntime, ValidateInput, Ping, Authentication and Authorization
                        // get a completion line after execution. Other commands are logged only
                        // from inside Execute, and only when their status calls for it.
                        bool isOutput = requestBase.Command == CommandType.ScanRuntime;
                        isOutput = isOutput || requestBase.Command == CommandType.ValidateInput;
                        isOutput = isOutput || requestBase.Command == CommandType.Ping;
                        isOutput = isOutput || requestBase.Command == CommandType.Authentication;
                        isOutput = isOutput || requestBase.Command == CommandType.Authorization;

                        // The lock makes command handlers from different pipe instances run one
                        // after another. Other tasks can still accept connections and validate
                        // requests, but they wait here before executing.
                        lock (GBusy)
                        {
                            try
                            { //コマンド実行
                                // Execute catches its own exceptions and assigns response on every
                                // path, so responseStr2 normally holds JSON. It stays as the empty
                                // string set above only if an exception escapes Execute.
                                Execute(requestBase.Command, requestStr, out responseStr2);
                            }
                            catch (Exception ex)
                            { //コマンド振り分け処理で例外
                                // Any error here is logged with the task id, and the finally block
                                // still sends whatever response is held.
                                SystemLog.WriteError($"Server-{serverId}, {ex}");
                            }
                            finally
                            { //コマンド実行正常終了
                                // Written in the finally block, so the client gets a reply even
                                // when execution failed; in that case the reply is empty. Unlike
                                // the request, the reply carries no trailing line ending.
                                sw.Write(responseStr2);
                                // Split always returns at least one element, so lstBGN[0] exists
                                // even when responseStr2 is empty.
                                var lstBGN = responseStr2.Split(' ');

                                //処理終了ログ出力
                                if (lstBGN[0] != null)
                                {
                                    // The completion line is written after the reply has been
                                    // sent, only for the commands flagged in isOutput.
                                    if(isOutput)SystemLog.WriteInfo($"Server-{serverId}>>{requestBase.Command.ToString()}");
                                }
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Reaching here ends the task. The continuation in RevivalCommandServer sees a
                // normal completion and starts a replacement unless IsQuit is set.
                SystemLog.WriteError($"Server-{serverId}, {ex}");
            }
        }

        /// <summary>
        /// True when the process at the other end of the pipe has the file at path loaded.
        /// </summary>
        private static bool IsClientModule(NamedPipeServerStream pipeServer, string path)
        {
            // Asks Windows for the id of the process connected to this server end. If the call
            // fails, the client is treated as not having the file loaded.
            if (!GetNamedPipeClientProcessId(pipeServer.SafePipeHandle, out uint processId))
            {
                return false;
            }
            // GetProcessById throws if the client process has already exited. The exception
            // propagates to the catch in ServerTask, which sends the default response.
            using var process = Process.GetProcessById((int)processId);
            // Compares the exact path string against the full file name of every loaded module,
            // ignoring case. A path written in another form, such as a relative path or different
            // separators, does not match. Reading another process's module list can also throw,
            // which again ends in ServerTask's catch.
            return process.Modules.Cast<ProcessModule>().Any(m => m.FileName.Equals(path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Win32 import that takes the server end's pipe handle. It returns false on failure and
        /// fills clientProcessId with the connected client's process id on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        /// <summary>
        /// Client To Servicコマンド振り分け処理
        /// </summary>
        public static void Execute(CommandType command, string jsonStr, out string response)
        {
            // A new CommandFunction is created for each call, so any instance state it keeps lasts
            // for one command only.
            CommandFunction cmdFunction = new CommandFunction();
            // Every case follows the same steps. It deserializes jsonStr again as the command's
            // own request type, throws if the result is null, calls the CommandFunction method of
            // the same name, logs a non-success status, and serializes the result. The catch at
            // the end turns any exception, including those null throws, into a default response,
            // so response is assigned on every path.
            try
            {
                // The case is chosen only by the Command value from ServerTask's base parse. The
                // second deserialization does not check it again.
                switch (command)
                {
                    //レジストリからランタイム情報の収集
                    case CommandType.ScanRuntime:

                        //要求コマンドを逆シリアル化
                        CommandRequestScanRuntime? request0 = JsonConvert.DeserializeObject<CommandRequestScanRuntime>(jsonStr);
                        if (request0 is null)
                        {
                            throw new Exception("CommandRequestScanRuntime is null.");
                        }
                        // The handler returns a typed response whose Status is examined before
                        // serializing.
                        CommandResponseScanRuntime response0 = cmdFunction.ScanRuntime(request0);
                        if (response0.Status != CommandStatus.Succeed)
                        {
                            // Non-success statuses are logged as info, not as errors. Success is
                            // silent here, and ScanRuntime gets its completion line in ServerTask
                            // instead.
                            SystemLog.WriteInfo($"ScanRuntime:{response0.Status}");
                        }

                        // The serialized response becomes the whole reply that ServerTask writes
                        // to the pipe.
                        response = JsonConvert.SerializeObject(response0);
                        break;

                    //入力チェック
                    case CommandType.ValidateInput:

                        //要求コマンドを逆シリアル化
                        CommandRequestValidateInput? request1 = JsonConvert.DeserializeObject<CommandRequestValidateInput>(jsonStr);
                        if (request1 is null)
                        {
                            throw new Exception("CommandRequestValidateInput is null.");
                        }
                        // ValidateInput is one of the commands that also gets a completion line in
                        // ServerTask, so a failure produces two log entries.
                        CommandResponseValidateInput response1 = cmdFunction.ValidateInput(request1);
                        if (response1.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ValidateInput:{response1.Status}");
                        }

                        response = JsonConvert.SerializeObject(response1);
                        break;

                    //疎通確認
                    case CommandType.Ping:

                        // Ping goes through the same lock and signature checks as every other
                        // command, so a successful reply also shows that the caller passed those
                        // checks.
                        CommandRequestPing? requestPing = JsonConvert.DeserializeObject<CommandRequestPing>(jsonStr);
                        if (requestPing is null)
                        {
                            throw new Exception("CommandRequestPing is null.");
                        }
                        CommandResponsePing responsePing = cmdFunction.Ping(requestPing);
                        if (responsePing.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"Ping:{responsePing.Status}");
                        }

                        response = JsonConvert.SerializeObject(responsePing);
                        break;

                    //認証
                    case CommandType.Authentication:

                        // Authentication uses the same pattern. Its non-success status is logged
                        // here, and completion is logged in ServerTask.
                        CommandRequestAuthentication? request2 = JsonConvert.DeserializeObject<CommandRequestAuthentication>(jsonStr);
                        if (request2 is null)
                        {
                            throw new Exception("CommandRequestAuthentication is null.");
                        }
                        CommandResponseAuthentication response2 = cmdFunction.Authentication(request2);
                        if (response2.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"Authentication:{response2.Status}");
                        }

                        response = JsonConvert.SerializeObject(response2);
                        break;

                    //認証画面設定取得
                    case CommandType.GetAuthNFormSetting:
                        // Only a non-null request reaches the handler; null sends control to the
                        // catch at the end and a default reply.
                        CommandRequestGetAuthNFormSetting? requestGetAuthNFormSetting = JsonConvert.DeserializeObject<CommandRequestGetAuthNFormSetting>(jsonStr);

                        if (requestGetAuthNFormSetting is null)
                        {
                            throw new Exception("CommandRequestGetAuthNFormSetting is null.");
                        }
                        CommandResponseGetAuthNFormSetting responseGetAuthNFormSetting = cmdFunction.GetAuthNFormSetting(requestGetAuthNFormSetting);
                        if (responseGetAuthNFormSetting.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"GetAuthNFormSetting:{responseGetAuthNFormSetting.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetAuthNFormSetting);
                        break;

                    //非認証
                    case CommandType.Deauthentication:

                        // Deauthentication logs only when its status is not Succeed.
                        CommandRequestDeauthentication? request3 = JsonConvert.DeserializeObject<CommandRequestDeauthentication>(jsonStr);
                        if (request3 is null)
                        {
                            throw new Exception("CommandRequestDeauthentication is null.");
                        }
                        CommandResponseDeauthentication response3 = cmdFunction.Deauthentication(request3);
                        if (response3.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"Deauthentication:{response3.Status}");
                        }

                        response = JsonConvert.SerializeObject(response3);
                        break;
                    //アクセストークン取得
                    case CommandType.GetAccessToken:

                        // The token response is serialized as returned by the handler, with no
                        // filtering in this method.
                        CommandRequestGetAccessToken? requestGetAccessToken = JsonConvert.DeserializeObject<CommandRequestGetAccessToken>(jsonStr);
                        if (requestGetAccessToken is null)
                        {
                            throw new Exception("CommandRequestGetAccessToken is null.");
                        }
                        CommandResponseGetAccessToken responseGetAccessToken = cmdFunction.GetAccessToken(requestGetAccessToken);
                        if (responseGetAccessToken.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"GetAccessToken:{responseGetAccessToken.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetAccessToken);
                        break;

                    //認可
                    case CommandType.Authorization:

                        CommandRequestAuthorization? request4 = JsonConvert.DeserializeObject<CommandRequestAuthorization>(jsonStr);
                        if (request4 is null)
                        {
                            throw new Exception("CommandRequestAuthorization is null.");
                        }
                        CommandResponseAuthorization response4 = cmdFunction.Authorization(request4);
                        // Unlike most cases, Authorization logs its status on every call, success
                        // included.
                        SystemLog.WriteInfo($"Authorization:{response4.Status}");

                        response = JsonConvert.SerializeObject(response4);
                        break;

                    //認可解除
                    case CommandType.Deauthorization:

                        CommandRequestDeauthorization? request5 = JsonConvert.DeserializeObject<CommandRequestDeauthorization>(jsonStr);
                        if (request5 is null)
                        {
                            throw new Exception("CommandRequestDeauthorization is null.");
                        }
                        CommandResponseDeauthorization response5 = cmdFunction.Deauthorization(request5);
                        if (response5.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"Deauthorization:{response5.Status}");
                        }

                        response = JsonConvert.SerializeObject(response5);
                        break;
                    //認可解除(アプリケーションID指定)
                    case CommandType.DeauthorizationApplication:

                        // Handled in its own case, separate from Deauthorization, with its own
                        // request and response types.
                        CommandRequestDeauthorizationApplication? request41 = JsonConvert.DeserializeObject<CommandRequestDeauthorizationApplication>(jsonStr);
                        if (request41 is null)
                        {
                            throw new Exception("CommandRequestDeauthorizationApplication is null.");
                        }
                        CommandResponseDeauthorizationApplication response41 = cmdFunction.DeauthorizationApplication(request41);
                        if (response41.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"DeauthorizationApplication:{response41.Status}");
                        }

                        response = JsonConvert.SerializeObject(response41);
                        break;

                    //再認可
                    case CommandType.Reauthorization:
                        // Reauthorization follows the common pattern, logging only non-success.
                        CommandRequestReauthorization? request6 = JsonConvert.DeserializeObject<CommandRequestReauthorization>(jsonStr);
                        if (request6 is null)
                        {
                            throw new Exception("CommandRequestReauthorization is null.");
                        }
                        CommandResponseReauthorization response6 = cmdFunction.Reauthorization(request6);
                        if (response6.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"Reauthorization:{response6.Status}");
                        }

                        response = JsonConvert.SerializeObject(response6);
                        break;

                    //認証/認可
                    case CommandType.AuthNAndAuthZ:

                        CommandRequestAuthNAndAuthZ? request7 = JsonConvert.DeserializeObject<CommandRequestAuthNAndAuthZ>(jsonStr);
                        if (request7 is null)
                        {
                            throw new Exception("CommandRequestAuthNAndAuthZ is null.");
                        }
                        CommandResponseAuthNAndAuthZ response7 = cmdFunction.AuthNAndAuthZ(request7);
                        // AuthNAndAuthZ also logs its status unconditionally, like Authorization.
                        SystemLog.WriteInfo($"AuthNAndAuthZ:{response7.Status}");

                        response = JsonConvert.SerializeObject(response7);
                        break;
                    //認証/認可画面設定取得
                    case CommandType.GetAuthNAndAuthZFormSetting:
                        CommandRequestGetAuthNAndAuthZFormSetting? requestGetAuthNAndAuthZFormSetting = JsonConvert.DeserializeObject<CommandRequestGetAuthNAndAuthZFormSetting>(jsonStr);

                        if (requestGetAuthNAndAuthZFormSetting is null)
                        {
                            throw new Exception("CommandRequestGetAuthNAndAuthZFormSetting is null.");
                        }
                        CommandResponseGetAuthNAndAuthZFormSetting responseGetAuthNAndAuthZFormSetting = cmdFunction.GetAuthNAndAuthZFormSetting(requestGetAuthNAndAuthZFormSetting);
                        if (responseGetAuthNAndAuthZFormSetting.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"GetAuthNAndAuthZFormSetting:{responseGetAuthNAndAuthZFormSetting.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetAuthNAndAuthZFormSetting);
                        break;

                    //エクスポート種子ファイル作成
                    case CommandType.ExportSeedFile:

                        // A failure inside the handler that throws skips the status log here and
                        // ends in the catch below, which logs the exception instead.
                        CommandRequestExportSeedFile? request9 = JsonConvert.DeserializeObject<CommandRequestExportSeedFile>(jsonStr);
                        if (request9 is null)
                        {
                            throw new Exception("CommandRequestExportSeedFile is null.");
                        }
                        CommandResponseExportSeedFile response9 = cmdFunction.ExportSeedFile(request9);
                        if (response9.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ExportSeedFile:{response9.Status}");
                        }

                        response = JsonConvert.SerializeObject(response9);
                        break;


                    //アクティベーションファイルインポート
                    case CommandType.ImportActivationFile:

                        // The import request is handed to the handler exactly as deserialized.
                        CommandRequestImportActivationFile? request100 = JsonConvert.DeserializeObject<CommandRequestImportActivationFile>(jsonStr);
                        if (request100 is null)
                        {
                            throw new Exception("CommandRequestImportActivationFile is null.");
                        }
                        CommandResponseImportActivationFile response100 = cmdFunction.ImportActivationFile(request100);
                        if (response100.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ImportActivationFile:{response100.Status}");
                        }

                        response = JsonConvert.SerializeObject(response100);
                        break;


                    //ディアクティベーションファイルエクスポート
                    case CommandType.ExportDeactivationFile:

                        // The export handler's result is returned to the client whatever its
                        // status.
                        CommandRequestExportDeactivationFile? requestExportDeactivationFile = JsonConvert.DeserializeObject<CommandRequestExportDeactivationFile>(jsonStr);
                        if (requestExportDeactivationFile is null)
                        {
                            throw new Exception("CommandRequestExportDeactivationFile is null.");
                        }
                        CommandResponseExportDeactivationFile responseExportDeactivationFile = cmdFunction.ExportDeactivationFile(requestExportDeactivationFile);
                        if (responseExportDeactivationFile.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ExportDeactivationFile:{responseExportDeactivationFile.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseExportDeactivationFile);
                        break;


                    //体験版ファイル検証
                    case CommandType.ValidateTrialFile:

                        // Validation of the trial file and its import are two separate commands,
                        // each with its own request type.
                        CommandRequestValidateTrialFile? requestValidateTrialFile = JsonConvert.DeserializeObject<CommandRequestValidateTrialFile>(jsonStr);
                        if (requestValidateTrialFile is null)
                        {
                            throw new Exception("CommandRequestValidateTrialFile is null.");
                        }
                        CommandResponseValidateTrialFile responseValidateTrialFile = cmdFunction.ValidateTrialFile(requestValidateTrialFile);
                        if (responseValidateTrialFile.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ValidateTrialFile:{responseValidateTrialFile.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseValidateTrialFile);
                        break;


                    //体験版ファイルインポート
                    case CommandType.ImportTrialFile:

                        CommandRequestImportTrialFile? requestImportTrialFile = JsonConvert.DeserializeObject<CommandRequestImportTrialFile>(jsonStr);
                        if (requestImportTrialFile is null)
                        {
                            throw new Exception("CommandRequestImportTrialFile is null.");
                        }
                        CommandResponseImportTrialFile responseImportTrialFile = cmdFunction.ImportTrialFile(requestImportTrialFile);
                        if (responseImportTrialFile.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ImportTrialFile:{responseImportTrialFile.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseImportTrialFile);
                        break;


                    //ライセンストークン確認
                    case CommandType.CheckLicenseToken:

                        // A non-success result is reported to the client in the serialized
                        // response and noted in the info log.
                        CommandRequestCheckLicenseToken? request10 = JsonConvert.DeserializeObject<CommandRequestCheckLicenseToken>(jsonStr);
                        if (request10 is null)
                        {
                            throw new Exception("CommandRequestCheckLicenseToken is null.");
                        }
                        CommandResponseCheckLicenseToken response10 = cmdFunction.CheckLicenseToken(request10);
                        if (response10.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"CheckLicenseToken:{response10.Status}");
                        }

                        response = JsonConvert.SerializeObject(response10);
                        break;

                    //認証確認
                    case CommandType.CheckAuth:

                        // CheckAuth uses the common pattern and logs only non-success.
                        CommandRequestCheckAuth? request11 = JsonConvert.DeserializeObject<CommandRequestCheckAuth>(jsonStr);
                        if (request11 is null)
                        {
                            throw new Exception("CommandRequestCheckAuth is null.");
                        }
                        CommandResponseCheckAuth response11 = cmdFunction.CheckAuth(request11);
                        if (response11.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"CheckAuth:{response11.Status}");
                        }

                        response = JsonConvert.SerializeObject(response11);
                        break;



                    //ライセンス借証
                    case CommandType.BorrowLicense:

                        // Borrowing and returning a license are separate commands; each logs only
                        // when its status is not Succeed.
                        CommandRequestBorrowLicense? requestBorrowLicense = JsonConvert.DeserializeObject<CommandRequestBorrowLicense>(jsonStr);
                        if (requestBorrowLicense is null)
                        {
                            throw new Exception("CommandRequestBorrowLicense is null.");
                        }
                        CommandResponseBorrowLicense responseBorrowLicense = cmdFunction.BorrowLicense(requestBorrowLicense);
                        if (responseBorrowLicense.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"BorrowLicense:{responseBorrowLicense.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseBorrowLicense);
                        break;


                    //ライセンス返却
                    case CommandType.ReturnLicense:

                        CommandRequestReturnLicense? requestReturnLicense = JsonConvert.DeserializeObject<CommandRequestReturnLicense>(jsonStr);
                        if (requestReturnLicense is null)
                        {
                            throw new Exception("CommandRequestReturnLicense is null.");
                        }
                        CommandResponseReturnLicense responseReturnLicense = cmdFunction.ReturnLicense(requestReturnLicense);
                        if (responseReturnLicense.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"ReturnLicense:{responseReturnLicense.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseReturnLicense);
                        break;
                    //セッション全件取得
                    case CommandType.GetSessions:
                        // GetSessions logs only statuses other than Succeed and AccountNotFound.
                        CommandRequestGetSessions? requestGetSessions = JsonConvert.DeserializeObject<CommandRequestGetSessions>(jsonStr);

                        if (requestGetSessions is null)
                        {
                            throw new Exception("CommandRequestGetSessions is null.");
                        }
                        CommandResponseGetSessions responseGetSessions = cmdFunction.GetSessions(requestGetSessions);
                        // For the session lookups, AccountNotFound counts as an expected outcome
                        // and is not logged, so lookups that match no session leave no log entry.
                        if (responseGetSessions.Status != CommandStatus.Succeed && responseGetSessions.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessions:{responseGetSessions.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessions);
                        break;

                    //セッション取得（仮登録キー）：認可テスト用
                    case CommandType.GetSessionByTemporaryKey:
                        // Uses the same two-status rule as GetSessions for deciding what to log.
                        CommandRequestGetSessionByTemporaryKey? requestGetSessionByTemporaryKey = JsonConvert.DeserializeObject<CommandRequestGetSessionByTemporaryKey>(jsonStr);

                        if (requestGetSessionByTemporaryKey is null)
                        {
                            throw new Exception("CommandRequestGetSessionByTemporaryKey is null.");
                        }
                        CommandResponseGetSessionByTemporaryKey responseGetSessionByTemporaryKey = cmdFunction.GetSessionByTemporaryKey(requestGetSessionByTemporaryKey);
                        if (responseGetSessionByTemporaryKey.Status != CommandStatus.Succeed && responseGetSessionByTemporaryKey.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionByTemporaryKey:{responseGetSessionByTemporaryKey.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionByTemporaryKey);
                        break;

                    //セッション取得（仮登録キー && アプリケーションID）：認可テスト用  
                    case CommandType.GetSessionByTemporaryKeyAndApplicationId:
                        // Same two-status log rule. The request type carries both lookup keys.
                        CommandRequestGetSessionByTemporaryKeyAndApplicationId? requestGetSessionByTemporaryKeyAndApplicationId = JsonConvert.DeserializeObject<CommandRequestGetSessionByTemporaryKeyAndApplicationId>(jsonStr);

                        if (requestGetSessionByTemporaryKeyAndApplicationId is null)
                        {
                            throw new Exception("CommandRequestGetSessionByTemporaryKeyAndApplicationId is null.");
                        }
                        CommandResponseGetSessionByTemporaryKeyAndApplicationId responseGetSessionByTemporaryKeyAndApplicationId = cmdFunction.GetSessionByTemporaryKeyAndApplicationId(requestGetSessionByTemporaryKeyAndApplicationId);
                        if (responseGetSessionByTemporaryKeyAndApplicationId.Status != CommandStatus.Succeed && responseGetSessionByTemporaryKeyAndApplicationId.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionByTemporaryKeyAndApplicationId:{responseGetSessionByTemporaryKeyAndApplicationId.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionByTemporaryKeyAndApplicationId);
                        break;

                    //セッション取得（開発者キー && アプリケーションID）：認可テスト用
                    case CommandType.GetSessionByDeveloperKeyAndApplicationId:
                        // Same lookup pattern, keyed as in the case label, with AccountNotFound
                        // left out of the log.
                        CommandRequestGetSessionByDeveloperKeyAndApplicationId? requestGetSessionByDeveloperKeyAndApplicationId = JsonConvert.DeserializeObject<CommandRequestGetSessionByDeveloperKeyAndApplicationId>(jsonStr);

                        if (requestGetSessionByDeveloperKeyAndApplicationId is null)
                        {
                            throw new Exception("CommandRequestGetSessionByDeveloperKeyAndApplicationId is null.");
                        }
                        CommandResponseGetSessionByDeveloperKeyAndApplicationId responseGetSessionByDeveloperKeyAndApplicationId = cmdFunction.GetSessionByDeveloperKeyAndApplicationId(requestGetSessionByDeveloperKeyAndApplicationId);
                        if (responseGetSessionByDeveloperKeyAndApplicationId.Status != CommandStatus.Succeed && responseGetSessionByDeveloperKeyAndApplicationId.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionByDeveloperKeyAndApplicationId:{responseGetSessionByDeveloperKeyAndApplicationId.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionByDeveloperKeyAndApplicationId);
                        break;

                    //セッション取得（セッションID）
                    case CommandType.GetSessionBySessionId:
                        // Lookup by session id, with AccountNotFound not logged.
                        CommandRequestGetSessionBySessionId? requestGetSessionBySessionId = JsonConvert.DeserializeObject<CommandRequestGetSessionBySessionId>(jsonStr);

                        if (requestGetSessionBySessionId is null)
                        {
                            throw new Exception("CommandRequestGetSessionBySessionId is null.");
                        }
                        CommandResponseGetSessionBySessionId responseGetSessionBySessionId = cmdFunction.GetSessionBySessionId(requestGetSessionBySessionId);
                        if (responseGetSessionBySessionId.Status != CommandStatus.Succeed && responseGetSessionBySessionId.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionBySessionId:{responseGetSessionBySessionId.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionBySessionId);
                        break;

                    //セッション取得（セッションID && アプリケーションセットID）
                    case CommandType.GetSessionBySessionIdAndApplicationSetId:
                        // Same two-status log rule as the other session lookups.
                        CommandRequestGetSessionBySessionIdAndApplicationSetId? requestGetSessionBySessionIdAndApplicationSetId = JsonConvert.DeserializeObject<CommandRequestGetSessionBySessionIdAndApplicationSetId>(jsonStr);

                        if (requestGetSessionBySessionIdAndApplicationSetId is null)
                        {
                            throw new Exception("CommandRequestGetSessionBySessionIdAndApplicationSetId is null.");
                        }
                        CommandResponseGetSessionBySessionIdAndApplicationSetId responseGetSessionBySessionIdAndApplicationSetId = cmdFunction.GetSessionBySessionIdAndApplicationSetId(requestGetSessionBySessionIdAndApplicationSetId);
                        if (responseGetSessionBySessionIdAndApplicationSetId.Status != CommandStatus.Succeed && responseGetSessionBySessionIdAndApplicationSetId.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionBySessionIdAndApplicationSetId:{responseGetSessionBySessionIdAndApplicationSetId.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionBySessionIdAndApplicationSetId);
                        break;
                    //セッション取得（ServerUrl）
                    case CommandType.GetSessionByServerUrl:
                        // ServerUrl lookup, following the same logging rule as the other session
                        // queries.
                        CommandRequestGetSessionByServerUrl? requestGetSessionByServerUrlKey = JsonConvert.DeserializeObject<CommandRequestGetSessionByServerUrl>(jsonStr);

                        if (requestGetSessionByServerUrlKey is null)
                        {
                            throw new Exception("CommandRequestGetSessionByServerUrl is null.");
                        }
                        CommandResponseGetSessionByServerUrl responseGetSessionByServerUrlKey = cmdFunction.GetSessionByServerUrl(requestGetSessionByServerUrlKey);
                        if (responseGetSessionByServerUrlKey.Status != CommandStatus.Succeed && responseGetSessionByServerUrlKey.Status != CommandStatus.AccountNotFound)
                        {
                            SystemLog.WriteInfo($"GetSessionByServerUrl:{responseGetSessionByServerUrlKey.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetSessionByServerUrlKey);
                        break;
                    //セッションの作成
                    case CommandType.CreateSession:

                        // Session creation logs every non-success status, including
                        // AccountNotFound, unlike the lookups above.
                        CommandRequestCreateSession? requestCreateSession = JsonConvert.DeserializeObject<CommandRequestCreateSession>(jsonStr);
                        if (requestCreateSession is null)
                        {
                            throw new Exception("CommandRequestCreateSession is null.");
                        }
                        CommandResponseCreateSession responseCreateSession = cmdFunction.CreateSession(requestCreateSession);
                        if (responseCreateSession.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"CreateSession:{responseCreateSession.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseCreateSession);
                        break;

                    //セッションの更新
                    case CommandType.RefreshSession:

                        // Refresh uses the common pattern and returns the handler's response
                        // unchanged.
                        CommandRequestRefreshSession? requestRefreshSession = JsonConvert.DeserializeObject<CommandRequestRefreshSession>(jsonStr);
                        if (requestRefreshSession is null)
                        {
                            throw new Exception("CommandRequestRefreshSession is null.");
                        }
                        CommandResponseRefreshSession responseRefreshSession = cmdFunction.RefreshSession(requestRefreshSession);
                        if (responseRefreshSession.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"RefreshSession:{responseRefreshSession.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseRefreshSession);
                        break;

                    //セッションの削除
                    case CommandType.DeleteSession:

                        // Deleting a session and deleting a session's license are separate
                        // commands.
                        CommandRequestDeleteSession? requestDeleteSession = JsonConvert.DeserializeObject<CommandRequestDeleteSession>(jsonStr);
                        if (requestDeleteSession is null)
                        {
                            throw new Exception("CommandRequestDeleteSession is null.");
                        }
                        CommandResponseDeleteSession responseDeleteSession = cmdFunction.DeleteSession(requestDeleteSession);
                        if (responseDeleteSession.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"DeleteSession:{responseDeleteSession.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseDeleteSession);
                        break;

                    //セッションライセンス削除
                    case CommandType.DeleteSessionLicense:

                        // The license deletion result is serialized whatever its status.
                        CommandRequestDeleteSessionLicense? requestDeleteSessionLicense = JsonConvert.DeserializeObject<CommandRequestDeleteSessionLicense>(jsonStr);
                        if (requestDeleteSessionLicense is null)
                        {
                            throw new Exception("CommandRequestDeleteSessionLicense is null.");
                        }
                        CommandResponseDeleteSessionLicense responseDeleteSessionLicense = cmdFunction.DeleteSessionLicense(requestDeleteSessionLicense);
                        if (responseDeleteSessionLicense.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"DeleteSessionLicense:{responseDeleteSessionLicense.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseDeleteSessionLicense);
                        break;

                    //最新バージョンの取得
                    case CommandType.GetLatestVersion:

                        // The version query logs only non-success.
                        CommandRequestGetLatestVersion? requestGetLatestVersion = JsonConvert.DeserializeObject<CommandRequestGetLatestVersion>(jsonStr);
                        if (requestGetLatestVersion is null)
                        {
                            throw new Exception("CommandRequestGetLatestVersion is null.");
                        }
                        CommandResponseGetLatestVersion responseGetLatestVersion = cmdFunction.GetLatestVersion(requestGetLatestVersion);
                        if (responseGetLatestVersion.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"GetLatestVersion:{responseGetLatestVersion.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetLatestVersion);
                        break;

                    //アップデータ設定取得
                    case CommandType.GetUpdaterSetting:

                        // Updater settings follow the common pattern.
                        CommandRequestGetUpdaterSetting? requestGetUpdaterSetting = JsonConvert.DeserializeObject<CommandRequestGetUpdaterSetting>(jsonStr);
                        if (requestGetUpdaterSetting is null)
                        {
                            throw new Exception("CommandRequestGetUpdaterSetting is null.");
                        }
                        CommandResponseGetUpdaterSetting responseGetUpdaterSetting = cmdFunction.GetUpdaterSetting(requestGetUpdaterSetting);
                        if (responseGetUpdaterSetting.Status != CommandStatus.Succeed)
                        {
                            SystemLog.WriteInfo($"GetUpdaterSetting:{responseGetUpdaterSetting.Status}");
                        }

                        response = JsonConvert.SerializeObject(responseGetUpdaterSetting);
                        break;

                    //Error
                    default:
                        // A command value with no case gets a default CommandResponseBase, the
                        // same reply a parse failure in ServerTask gets. Nothing is logged for it.
                        response = JsonConvert.SerializeObject(new CommandResponseBase());
                        break;

                }
            }
            catch (Exception ex)
            {
                // Exceptions from deserialization, the null checks or a handler are logged here.
                // The client then receives the default base response, not an error detail.
                SystemLog.WriteError(ex);
                // Assigning response here is what guarantees the out parameter is set on every
                // path.
                response = JsonConvert.SerializeObject(new CommandResponseBase());
            }
        }

        /// <summary>
        /// 排他制御用
        /// </summary>
        public static Busy GBusy = new Busy();

        /// <summary>
        /// ビジー
        /// </summary>
        public class Busy
        {
            /// <summary>
            /// IsRun
            /// </summary>
            public bool IsRun = false;
        }
    }
}
