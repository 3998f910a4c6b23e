/*
 * Turns player battle actions into JSON objects, each tagged with an "action_id", and sends them
 * through the WebSocketPipe given to Init. Update pumps that pipe once per frame by calling
 * Process. The send methods use the pipe without a null check, so Init has to run before any of
 * them. CheckWSClose opens a separate socket to the battle service that only counts incoming
 * messages and, once it closes, shows that count as a system message.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using System;
using System.Net.Sockets;
using BestHTTP.WebSocket;

public class BattleService : SingletonMonoBehaviour<BattleService>
{
    private WebSocketPipe wsp;
    /// <summary>
    /// Message count for each socket opened by CheckWSClose, keyed by the socket instance that the
    /// handlers receive.
    /// </summary>
    private System.Collections.Generic.Dictionary<WebSocket, int> counters = new System.Collections.Generic.Dictionary<WebSocket, int>();
    
    public void Init(WebSocketPipe wsp)
    {
        this.wsp = wsp;
    }
    
    void Update()
    {
        if(wsp != null) {
            wsp.Process();
        }
    }
    
    public void CheckWSClose() 
    {
        var arguments = new Dictionary<string, string>();
        var battleServiceUrl = SingletonMonoBehaviour<Player>.Instance.state.battleServiceInfo.serviceInfo;
        var urlParams = string.Format("?session_id={0}", SingletonMonoBehaviour<Player>.Instance.sessionId);
        
        foreach (var kvp in arguments)
        {
            urlParams += "&";
            urlParams += string.Format("{0}={1}", kvp.Key, kvp.Value); 
        }
        
        var url = battleServiceUrl.Replace("http", "ws") + "check_ws_conn" + urlParams;

        WebSocket ws = new WebSocket(new System.Uri(url));

        ws.Open();
        
        // Every call creates a new socket, so the key is new and its count starts at zero.
        counters.Add(ws, 0);
        ws.OnMessage = (webSocket, msg) => counters[webSocket]++;
        ws.OnClosed = (webSocket, code, msg) => MessagePool.Instance.GetMessage(
            "System",
            counters[webSocket].ToString(),
            "Show");
    }
    
    public void MovePlayer(int x, int y, int turnId)
    {
        var data = new Newtonsoft.Json.Linq.JObject();
        
        data.Add ("action_id", "move_player");
        data.Add ("x", x);
        data.Add ("y", y);
        data.Add ("turn_id", turnId);
        
        wsp.Send(data);
    }

    public void EmotePlayer(int emotionId)
    {
        var data = new Newtonsoft.Json.Linq.JObject();

        data.Add ("action_id", "emote_player");
        data.Add ("emotion_id", emotionId);
        
        wsp.Send(data);
    }
    
    public void ReadyToStart()
    {
        var data = new Newtonsoft.Json.Linq.JObject();
        
        data.Add ("action_id", "ready_to_start");
        
        wsp.Send(data);
    }
    
    public void SuicidePlayer()
    {
        var data = new Newtonsoft.Json.Linq.JObject();
        
        data.Add ("action_id", "suicide_player");
        
        wsp.Send(data);
    }
    
    public void QuitBattle()
    {
        var data = new Newtonsoft.Json.Linq.JObject();
        
        data.Add ("action_id", "quit_battle");
        wsp.Send(data);
    }
}
