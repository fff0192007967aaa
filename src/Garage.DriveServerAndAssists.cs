/*
 * Builds the WPF panels for picking where to drive and for editing driving assists, and keeps
 * every choice in shared state: `pick` holds the server selection, and `driveAssistDraft` holds
 * the assist values. Async handlers compare their `mine` token with `generation` after each `Call`
 * and give up if the view has since been rebuilt. `status` shows the outcome of each choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public partial class Garage : Window
{
  /// <summary>
  /// Offers three ways to choose a server: a browsed online lobby, a typed address, or one of the
  /// hosted sessions listed in `data`.
  /// </summary>
  async Task ChooseServerInner(StackPanel parent,Dictionary<string,object> data,int mine)
  {
    parent.Children.Add(Text(S(pick,"server_name","Choose an online server"),18,true));
    if(S(pick,"server_ip","")!="")parent.Children.Add(Text(LobbyAddress(pick),12,false));
    Bar(parent).Children.Add(Btn(S(pick,"server_ip","")==""?"Browse online servers":"Change server", () => Navigate("Online lobbies"),S(pick,"server_ip","")==""));
    var pass=new PasswordBox();pass.Password=S(pick,"password","");
    Field(parent,"Lobby password · if required",pass,350);
    // Typing a password clears `password_needed`, so the prompt counts as answered.
    pass.PasswordChanged+=delegate(object a,RoutedEventArgs e){pick["password"]=pass.Password;pick["password_needed"]=false;};
    var direct=Section(parent,"Join by address");var p=(StackPanel)direct.Content;
    // The box is prefilled as ip:port only when the TCP port is positive; a port of 9600 gives
    // "ip:9600", and a port of 0 gives the bare ip.
    var target=Input("Server address", S(pick,"server_ip","")+(N(pick,"server_tcp_port",0)>0?":"+N(pick,"server_tcp_port",0):""),false);
    Field(p,"Server address · IP:port",target,440);
    // Stale replies are dropped before selecting. The UDP port falls back to the TCP port when the
    // reply lacks one.
    Bar(p).Children.Add(Btn("Use address",async delegate(){var r=await Call("drive/direct",D(new object[]{"target",target.Text}));if(mine!=generation)return;SelectLobby(D(new object[]{"id","","name",S(r,"name",target.Text),"server_ip",S(r,"ip",""),"server_tcp_port",(int)N(r,"tcp",0),"server_udp_port",(int)N(r,"udp",N(r,"tcp",0)),"track",S(r,"track",""),"layout",S(r,"layout",""),"cars",Arr(r,"cars")}),S(pick,"car",""));await Navigate("Drive");status.Text="Selected "+S(r,"name",target.Text);},false));
    await Task.FromResult(0);
    var local=Rows(data,"local_servers");
    if(local.Count>0)
    {
      var box=Section(parent,"Your hosted sessions");var panel=(StackPanel)box.Content;
      // Each option's value falls back to `id` and its label falls back to `name`.
      var server=Select("Your hosted session", local.Select(x=>new Choice(S(x,"value",S(x,"id","")),S(x,"label",S(x,"name","")),null)),null);Field(panel,"Hosted session",server,440);
      Bar(panel).Children.Add(Btn("Use hosted session",delegate(){
        pick["via"]="local";pick["local_id"]=Selected(server).Value;
        status.Text="Selected hosted session";
        return Task.FromResult(0);
      },false));
    }
  }
  async Task<bool> ChooseAssists(StackPanel parent,int mine)
  {
    parent.Children.Clear();parent.Children.Add(Text("Loading driving assists…",12,false));
    // Returns false when the view went stale while loading.
    var d=await Call("assists",null);if(mine!=generation)return false;parent.Children.Clear();parent.Children.Add(Text("Driving assists",18,true));
    // `values` refers to the draft dictionary itself, so unsaved edits survive a rebuild of this
    // panel.
    var values=driveAssistDraft;
    foreach(var a in Rows(d,"toggles"))
    {
      // The draft value wins; the server's value is used only when the draft has none.
      var name=S(a,"name","");var c=Select(S(a,"label",""),new Choice[] { new Choice("off","Off",null), new Choice("on","On",null), new Choice("free","Free / game-controlled",null) },Val(values,name,S(a,"value","")));
      Field(parent,S(a,"label",""),c,330);
      c.SelectionChanged+=delegate(object sender,SelectionChangedEventArgs e){values[name]=Selected(c).Value;};
    }
    var stability=Slide(parent,"Stability control (%)",N(values,"stability_control",N(d,"stability_control",0)),0,100,1,v=>values["stability_control"]=(int)v);
    var damage=Slide(parent,"Damage (%)",N(values,"damage_pct",N(d,"damage_pct",0)),0,100,1,v=>values["damage_pct"]=(int)v);
    parent.Children.Add(Text("Save your assists before starting. Your car, track and session choices stay in place.",12,false));
    // Slider values are read again at save time, and a copy of the draft is sent.
    parent.Children.Add(Btn("Save assists",async delegate(){values["stability_control"]=(int)stability.Value;values["damage_pct"]=(int)damage.Value;await Act("assists/save",new Dictionary<string,object>(values),"Assists saved",false);},true));
    return true;
  }
}
