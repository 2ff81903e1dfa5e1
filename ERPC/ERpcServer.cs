/*
 * Acts as one end of a two-way RPC link over an IRpcConnection. It dispatches incoming requests to
 * handlers registered by ResourceId, and it also sends its own requests, blocking the caller until
 * the matching reply arrives or a timeout expires. Every message shares one binary layout: a
 * command byte (0x01 request, 0x02 success reply, 0x03 error reply), the RequestId and ResourceId,
 * two UInt16 header values, then repeated data entries. Outgoing calls are tracked in two maps
 * keyed by RequestId, one holding the wait state and one the event that wakes the caller. The
 * receive path and the close callback fill that state and signal the event, and Request removes
 * both entries when it finishes.
 */
using ERPC.ERPC;
using ERPC.ERPC.Helper;
using Microsoft.IO;
using Nito.AsyncEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ERPC
{
    /// <summary>
    /// Frames of exactly two bytes are treated as heartbeats and only refresh HeartbeatDateTime;
    /// all other frames are parsed as requests or replies.
    /// </summary>
    public class ERpcServer : IERpcServer, IDisposable
    {
        public  String Id { set; get; }
        /// <summary>
        /// 处理服务执行对象
        /// </summary>
        private readonly ConcurrentDictionary<string, IRpcFunctionExecuteService> _functionExecuteServices = new ConcurrentDictionary<string, IRpcFunctionExecuteService>();

        /// <summary>
        /// 请求等待集合
        /// </summary>
        private readonly ConcurrentDictionary<string, RequestWaitData> _requestWaits = new ConcurrentDictionary<string, RequestWaitData>();

        /// <summary>
        /// 事件等待集合
        /// </summary>
        private readonly ConcurrentDictionary<string, AsyncManualResetEvent> _eventWaitHandles = new ConcurrentDictionary<string, AsyncManualResetEvent>();

        /// <summary>
        /// RPC连接
        /// </summary>
        private readonly IRpcConnection _connection;

        /// <summary>
        /// After construction only Timeout is read from the config, as the fallback wait time for
        /// requests that set none.
        /// </summary>
        private readonly RpcConfig _config;
        /// <summary>
        /// Installs this instance's handlers as the connection's message, open and close callbacks,
        /// replacing whatever the connection held, so all traffic on that connection is routed
        /// through here; ContextDic starts empty and is later filled by UseApi.
        /// </summary>
        public ERpcServer(IRpcConnection connection, RpcConfig config)
        {
            _connection = connection;
            _config = config;
            _connection.OnMessage = OnMessage;
            _connection.OnOpen = OnServiceOpen;
            _connection.OnClose = OnServiceClose;
            Id = config.Id;
            ContextDic = new Dictionary<string, object>();
        }


        /// <summary>
        /// Both log overloads forward text to the connection's OnLog callback and do nothing when
        /// it is unset.
        /// </summary>
        private void OnLog(Exception ex)
        {
            _connection.OnLog?.Invoke(ex.ToString());
        }

        private void OnLog(String err)
        {
            _connection.OnLog?.Invoke(err);
        }

        private void OnServiceOpen()
        {
            // IsConnect is set before the public OnOpen callback runs, so a handler that checks it
            // already sees true.
            IsConnect = true;
            OnOpen?.Invoke();
        }

        private void OnServiceClose()
        {
            try
            {
                // OnClose runs before pending calls are released, so its handler still sees them
                // outstanding.
                IsConnect = false;
                OnClose?.Invoke();
                foreach (var requestWait in _requestWaits)
                {
                    var requestWaitData = _requestWaits[requestWait.Value.RequestId];
                    // Clearing IsWait and setting Error makes the blocked Request return IsSuccess
                    // false with this error text instead of reporting a timeout.
                    requestWaitData.Result = null;
                    requestWaitData.IsWait = false;
                    requestWaitData.Error = "服务关闭";
                    if (_eventWaitHandles.ContainsKey(requestWait.Value.RequestId))
                    {
                        // Signalling the event is what wakes the waiting Request; without it the
                        // call would sit until its timeout even though its state is already marked
                        // failed.
                        _eventWaitHandles[requestWait.Value.RequestId]?.Set();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged here rather than thrown back into the connection's close path.
                OnLog(e);
            }
        }
        /// <summary>
        /// 心跳时间 getter
        /// </summary>	
        public  DateTime HeartbeatDateTime { get; set; }


        /// <summary>
        /// 处理响应消息
        /// </summary>
        /// <param name="command"></param>
        /// <param name="response"></param>
        private void HandleResponseMessage(byte command, RpcResponse response)
        {
            try
            {
                // Command 0x02 is a success reply, so the whole response is stored and Request can
                // return its Results.
                if (command == 0x02)
                {
                    // A reply whose RequestId is no longer registered, because its Request already
                    // timed out or finished, is ignored.
                    if (_requestWaits.TryGetValue(response.RequestId, out var requestWaitData))
                    {
                        requestWaitData.Result = response;
                        // IsWait is cleared before the event is set, so the woken Request never
                        // sees a completed call as still waiting.
                        requestWaitData.IsWait = false;
                        if (_eventWaitHandles.TryGetValue(response.RequestId, out var eventWaitHandle))
                        {
                            eventWaitHandle?.Set();
                        }
                    }
                }
                else if (command == 0x03)
                {
                    // Command 0x03 is an error reply; its text comes from the first result, and
                    // with no results Error stays null, so Request then reports success with no
                    // Results.
                    if (_requestWaits.TryGetValue(response.RequestId, out var requestWaitData))
                    {
                        requestWaitData.IsWait = false;
                        requestWaitData.Error = response.Results?.FirstOrDefault()?.GetText();
                        if (_eventWaitHandles.TryGetValue(response.RequestId, out var eventWaitHandle))
                        {
                            eventWaitHandle?.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After logging, the exception is rethrown to OnMessage and from there to the
                // connection's message callback.
                OnLog(e);
                throw;
            }
        }

        /// <summary>
        /// 处理请求信息
        /// </summary>
        /// <param name="rpcRequest"></param>
        private void HandleRequestMessage(RpcRequest rpcRequest)
        {
            try
            {
                // The request goes to the service registered under its ResourceId, and that
                // service's response is sent back only when the caller asked for one, which
                // SendResult checks.
                if (_functionExecuteServices.ContainsKey(rpcRequest.ResourceId))
                {
                    var functionExecuteService = _functionExecuteServices[rpcRequest.ResourceId];
                    var rpcResponse = functionExecuteService.Execute(rpcRequest);
                    SendResult(rpcRequest, rpcResponse);
                }
                else  if (rpcRequest.IsReturnResult)
                {
                    SendResult(rpcRequest,
                        new RpcResponse{IsSuccess = false}.AddDataByText(0x03, "未找到对应服务" + rpcRequest.ResourceId, ""));
                }
            }
            catch (Exception e)
            {
                // A throwing service produces an error reply that contains the exception text,
                // again only when the caller expects a result.
                SendResult(rpcRequest, new RpcResponse { IsSuccess = false }.AddDataByText(0x03, e.ToString(), ""));
                OnLog(e.ToString() + "|" + rpcRequest.ResourceId);
            }
        }


        /// <summary>
        /// 发送返回数据
        /// </summary>
        /// <param name="rpcRequest"></param>
        /// <param name="rpcResponse"></param>
        private void SendResult(RpcRequest rpcRequest, RpcResponse rpcResponse)
        {
            // No reply is sent for fire-and-forget requests or when the service returned null.
            if (!rpcRequest.IsReturnResult)
                return;
            if (rpcResponse == null)
            {
                return;
            }

            // The reply copies the request's ids so the peer's HandleResponseMessage can match it
            // to its waiting call.
            rpcResponse.RequestId = rpcRequest.RequestId;
            rpcResponse.ResourceId = rpcRequest.ResourceId;
            using (var memoryStream = MemoryStreamManager.Instance.GetStream())
            {
                var byteBuffer = new ERPCByteBuffer(memoryStream);
                // The leading command byte tells the peer whether the reply is a success (0x02) or
                // an error (0x03).
                if (rpcResponse.IsSuccess)
                {
                    byteBuffer.Write(new byte[] { 0x02 });
                }
                else
                {
                    byteBuffer.Write(new byte[] { 0x03 });
                }

                byteBuffer.WriteToken(Encoding.UTF8.GetBytes(rpcResponse.RequestId));
                byteBuffer.WriteToken(Encoding.UTF8.GetBytes(rpcResponse.ResourceId));
                // The UInt16 slot where requests carry their return-result flag is written as 0
                // here; the receiving OnMessage reads and discards it.
                byteBuffer.Write((UInt16)0);
                byteBuffer.Write(rpcResponse.Version);
                if (rpcResponse.Results != null && rpcResponse.Results.Count > 0)
                {
                    foreach (var rpcRequestData in rpcResponse.Results)
                    {
                        byteBuffer.Write(rpcRequestData.CommandId);
                        byteBuffer.Write(rpcRequestData.Type);
                        // A null Fag is replaced by an empty string so it encodes as a zero-length
                        // field; the reader takes a UInt32 length and skips the text when that
                        // length is 0.
                        if (rpcRequestData.Fag == null) rpcRequestData.Fag = "";
                        byteBuffer.WriteAndLeng(Encoding.UTF8.GetBytes(rpcRequestData.Fag));
                        // Bytes must be non-null, because its length is written as a UInt32 prefix
                        // ahead of the data.
                        byteBuffer.Write((UInt32)rpcRequestData.Bytes.Length);
                        byteBuffer.Write(rpcRequestData.Bytes);
                    }
                }

                // The pooled stream is copied into a new array before sending, because disposing
                // it at the end of the using block returns its buffer to the pool.
                _connection.Send(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 服务收到消息
        /// </summary>
        private void OnMessage(ReceiveBytes receiveBytes)
        {
            if (receiveBytes == null) { return; }
            if (receiveBytes.Bytes == null || receiveBytes.Bytes.Length == 0) {
                return;
            }
            //收到心跳消息
            if (receiveBytes.Count == 2)
            {
                // A frame of exactly two bytes is treated as a heartbeat and only records the
                // receive time; it is never parsed as a request or a reply.
                HeartbeatDateTime = DateTime.Now;
                return;
            }

            // The stream wraps only the Offset-to-Count slice of the received buffer; the Guid
            // string is only the tag that the pool's GetStream takes.
            using (var memoryStream = MemoryStreamManager.Instance.GetStream(Guid.NewGuid().ToString(), receiveBytes.Bytes, receiveBytes.Offset, receiveBytes.Count))
            {
                var byteBuffer = new ERPCByteBuffer(memoryStream);
                var command = byteBuffer.ReadByte();

                // Command 0x01 is an incoming request; every other byte is parsed as a reply, and
                // HandleResponseMessage acts only on 0x02 and 0x03.
                if (command == 0x01)
                {
                    // The third header field is 0 when the sender wants a reply, matching
                    // SendPackRequest, which writes 0 or 1.
                    var rpcRequest = new RpcRequest
                    {
                        RequestId = byteBuffer.ReadString(),
                        ResourceId = byteBuffer.ReadString(),
                        IsReturnResult = byteBuffer.ReadUInt16() == 0,
                        Version = byteBuffer.ReadUInt16()
                    };
                    rpcRequest.Datas = new List<RpcRequestData>();
                    // Data entries follow until the buffer is exhausted; each one is CommandId,
                    // Type, a UInt32-prefixed UTF-8 Fag and a UInt32-prefixed payload.
                    while (byteBuffer.Remaining > 0)
                    {
                        var rpcRequestData = new RpcRequestData();
                        rpcRequestData.CommandId = byteBuffer.ReadUInt16();
                        rpcRequestData.Type = byteBuffer.ReadUInt16();
                        var flagLen = byteBuffer.ReadUInt32();
                        // A declared length larger than what is left marks the frame as malformed,
                        // and the whole message is logged and dropped; for example, 10 bytes
                        // remaining with flagLen 20 discards the request without any reply.
                        if (flagLen > byteBuffer.Remaining)
                        {
                            OnLog("数据长度无效|" + rpcRequest.ResourceId);
                            return;
                        }
                        if (flagLen > 0)
                        {
                            rpcRequestData.Fag = Encoding.UTF8.GetString(byteBuffer.ReadBytes(flagLen));
                        }
                        var bytesLen = byteBuffer.ReadUInt32();
                        if (bytesLen > byteBuffer.Remaining)
                        {
                            OnLog("数据长度无效|" + rpcRequest.ResourceId);
                            return;
                        }
                        rpcRequestData.Bytes = byteBuffer.ReadBytes(bytesLen);
                        rpcRequest.Datas.Add(rpcRequestData);
                    }

                    // Requests are handled on the thread pool so a slow service does not hold up
                    // the connection's receive path; replies below are handled inline.
                    ThreadPool.QueueUserWorkItem(o => { HandleRequestMessage(o as RpcRequest); }, rpcRequest);
                }
                else
                {
                    var rpcResponse = new RpcResponse
                    {
                        RequestId = byteBuffer.ReadString(),
                        ResourceId = byteBuffer.ReadString(),
                    };
                    // The reply's return-result field is read only to move past it.
                    byteBuffer.ReadUInt16();
                    rpcResponse.Version = byteBuffer.ReadUInt16();
                    rpcResponse.Results = new List<RpcResponseResult>();
                    while (byteBuffer.Remaining > 0)
                    {
                        var rpcRequestData = new RpcResponseResult();
                        rpcRequestData.CommandId = byteBuffer.ReadUInt16();
                        rpcRequestData.Type = byteBuffer.ReadUInt16();
                        var flagLen = byteBuffer.ReadUInt32();
                        if (flagLen > byteBuffer.Remaining)
                        {
                            OnLog("数据长度无效|" + rpcResponse.ResourceId);
                            return;
                        }
                        if (flagLen > 0)
                        {
                            rpcRequestData.Fag = Encoding.UTF8.GetString(byteBuffer.ReadBytes(flagLen));
                        }
                        var bytesLen = byteBuffer.ReadUInt32();
                        if (bytesLen > byteBuffer.Remaining)
                        {
                            OnLog("数据长度无效|" + rpcResponse.ResourceId);
                            return;
                        }
                        rpcRequestData.Bytes = byteBuffer.ReadBytes(bytesLen);
                        rpcResponse.Results.Add(rpcRequestData);
                    }
                    HandleResponseMessage(command, rpcResponse);
                }
            }
        }

        /// <summary>
        /// 请求资源
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public RpcResponse Request(RpcRequest request)
        {
            try
            {
                // A missing RequestId gets a fresh 32-hex-digit Guid, since the id is the key used
                // to match the reply.
                if (string.IsNullOrWhiteSpace(request.RequestId))
                {
                    request.RequestId = Guid.NewGuid().ToString("N");
                }
                request.StartDateTime = DateTime.Now;
                // Fire-and-forget requests are sent and reported as successful at once, without
                // registering any wait state.
                if (!request.IsReturnResult)
                {
                    SendPackRequest(request);
                    return new RpcResponse() { IsSuccess = true, RequestId = request.RequestId, ResourceId = request.ResourceId };
                }
                // The wait state and the event are registered before sending, so a reply that
                // arrives very quickly still finds them.
                var requestWaitData = new RequestWaitData { Request = request, StartDateTime = request.StartDateTime, IsWait = true };
                _requestWaits[request.RequestId] = requestWaitData;
                var eventWaitHandle = new AsyncManualResetEvent(false);
                _eventWaitHandles.TryAdd(request.RequestId, eventWaitHandle);
                SendPackRequest(request);
                // A non-positive request timeout takes the config value, or 20000 ms if that is
                // also non-positive; for example, Timeout 0 with the default config waits 60000
                // ms.
                if (request.Timeout <= 0)
                {
                    request.Timeout = _config.Timeout > 0 ? _config.Timeout : 20000;
                }
                try
                {
                    using (var source = new CancellationTokenSource(TimeSpan.FromMilliseconds(request.Timeout)))
                    {
                        // When the token fires, Wait throws OperationCanceledException and the
                        // empty catch absorbs it; the timeout is then detected from IsWait still
                        // being true.
                        eventWaitHandle.Wait(source.Token);
                    }
                }
                catch
                {
                }
                // Both entries are removed whatever the outcome, so a late reply for this id is
                // ignored by HandleResponseMessage.
                _requestWaits.TryRemove(request.RequestId, out _);
                requestWaitData.EndDateTime = DateTime.Now;
                request.EndDateTime = requestWaitData.EndDateTime;
                _eventWaitHandles.TryRemove(request.RequestId, out _);
                if (requestWaitData.IsWait)
                {
                    return new RpcResponse
                    {
                        IsSuccess = false,
                        Message = "超时",
                        RequestId = request.RequestId,
                        ResourceId = request.ResourceId
                    };
                }
                // Success means no error text was recorded; Interval is the elapsed seconds
                // between StartDateTime and EndDateTime, e.g. 1.25 for a reply after 1250 ms.
                return new RpcResponse
                {
                    IsSuccess = string.IsNullOrWhiteSpace(requestWaitData.Error),
                    Message = requestWaitData.Error,
                    RequestId = request.RequestId,
                    ResourceId = request.ResourceId,
                    Results = requestWaitData.Result?.Results,
                    Interval = (request.EndDateTime - request.StartDateTime).TotalSeconds
                };
            }
            catch (Exception e)
            {
                // Any failure, such as one from sending, unregisters the request and returns a
                // failed response carrying the exception text instead of throwing.
                OnLog(e);
                _requestWaits.TryRemove(request.RequestId, out _);
                _eventWaitHandles.TryRemove(request.RequestId, out _);
                return new RpcResponse { IsSuccess = false, Message = e.ToString(), RequestId = request.RequestId, ResourceId = request.ResourceId };
            }
        }

        /// <summary>
        /// 发送请求包
        /// </summary>
        /// <param name="request"></param>
        private void SendPackRequest(RpcRequest request)
        {
            // Builds the same layout that the peer's OnMessage parses for command 0x01.
            using (var memoryStream = MemoryStreamManager.Instance.GetStream())
            {
                var byteBuffer = new ERPCByteBuffer(memoryStream);
                byteBuffer.Write(new byte[] { 0x01 });
                byteBuffer.WriteToken(Encoding.UTF8.GetBytes(request.RequestId));
                byteBuffer.WriteToken(Encoding.UTF8.GetBytes(request.ResourceId));
                // 0 asks the peer to send a reply; 1 marks the request as fire-and-forget.
                if (request.IsReturnResult)
                {
                    byteBuffer.Write((UInt16)0);
                }
                else
                {
                    byteBuffer.Write((UInt16)1);
                }

                byteBuffer.Write(request.Version);
                
                if (request.Datas != null && request.Datas.Count>0)
                {
                    foreach (var rpcRequestData in request.Datas)
                    {
                        byteBuffer.Write(rpcRequestData.CommandId);
                        byteBuffer.Write(rpcRequestData.Type);
                        // Same encoding as in SendResult: a null Fag becomes an empty field, and
                        // Bytes must be non-null.
                        if (rpcRequestData.Fag==null) rpcRequestData.Fag = "";
                        byteBuffer.WriteAndLeng(Encoding.UTF8.GetBytes(rpcRequestData.Fag));
                        byteBuffer.Write((UInt32)rpcRequestData.Bytes.Length);
                        byteBuffer.Write(rpcRequestData.Bytes);
                    }

                }
                _connection.Send(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 注册一个服务
        /// </summary>
        /// <param name="service"></param>
        public IRpcFunctionExecuteService AddExecuteService(IRpcFunctionExecuteService service)
        {
            // Removing before adding lets a new service replace an existing one with the same
            // ResourceId, where TryAdd alone would keep the old one.
            _functionExecuteServices.TryRemove(service.ResourceId, out _);
            _functionExecuteServices.TryAdd(service.ResourceId, service);
            return service;
        }

        /// <summary>
        /// 移除服务
        /// </summary>
        /// <param name="resourceId"></param>
        public void RemoveExecuteService(string resourceId)
        {
            _functionExecuteServices.TryRemove(resourceId, out _);
        }

        /// <summary>
        /// Dispose only empties the three maps; it neither signals pending waits nor touches the
        /// connection.
        /// </summary>
        public void Dispose()
        {
            _eventWaitHandles.Clear();
            _functionExecuteServices.Clear();
            _requestWaits.Clear();
        }

        /// <summary>
        /// Raised from the connection's open callback after IsConnect becomes true.
        /// </summary>
        public Action OnOpen { get; set; }

        /// <summary>
        /// Raised from the close callback before pending calls are failed.
        /// </summary>
        public Action OnClose { get; set; }

        public bool IsConnect { set; get; }

        /// <summary>
        /// Per-server cache that UseApi uses to keep one proxy per prefix.
        /// </summary>
        public Dictionary<string,object> ContextDic { get; set; }
    }
}
