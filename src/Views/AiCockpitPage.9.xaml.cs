using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Foundation;
using EvteTo.Desktop.Services;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaPath = Microsoft.UI.Xaml.Shapes.Path;
using WinColor = Windows.UI.Color;
namespace EvteTo.Desktop.Views;
public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// Reads a comma list after "nome:" from the second group of a prior match, ending at the next
    /// '|'. Gives an empty list if that match failed or the key is absent.
    /// </summary>
    private static List<string> lv(string nome,ref bm a){var m=Regex.Match(a.rx.Success?a.rx.Groups[2].Value:"",nome+":\\s*([^|]+)");if(!m.Success)return new();return m.Groups[1].Value.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).ToList();}
    private static StackPanel lw(string titulo,List<string> citados,List<string> todos,WinColor cor,ref bm a)
    {var pel=titulo.StartsWith(AppLanguage.T("A favor","For"))?a.camFavor:a.camContra;var fatos=citados.Concat(todos??new()).Distinct().ToList();int total=fatos.Count+pel.Count;var s=new StackPanel{Spacing=5};
        s.Children.Add(new TextBlock{Text=$"{titulo} · {total}",FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(cor)});
        if(total==0)s.Children.Add(new TextBlock{Text=AppLanguage.T("nada","none"),FontSize=11,Foreground=a.muted});
        foreach(var c in pel){var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};row.Children.Add(new Rectangle{Width=6,Height=6,RadiusX=1,RadiusY=1,Fill=new SolidColorBrush(cor),VerticalAlignment=VerticalAlignment.Center});row.Children.Add(new TextBlock{Text=c,FontSize=11.5,TextWrapping=TextWrapping.Wrap,MaxWidth=150});s.Children.Add(row);}
        // Cited facts show as filled dots at full opacity, uncited ones as outlined dots dimmed to
        // 0.7.
        foreach(var f in fatos){bool cit=citados.Contains(f);var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};row.Children.Add(cit?(UIElement)new Ellipse{Width=6,Height=6,Fill=new SolidColorBrush(cor),VerticalAlignment=VerticalAlignment.Center}:(UIElement)new Ellipse{Width=6,Height=6,Stroke=new SolidColorBrush(cor),StrokeThickness=1,VerticalAlignment=VerticalAlignment.Center});row.Children.Add(new TextBlock{Text=FatoLegivel(f),FontSize=11.5,TextWrapping=TextWrapping.Wrap,MaxWidth=150,Opacity=cit?1:.7});s.Children.Add(row);}
        return s;
    }
    private static void lx(string titulo,string valor,double frac,WinColor cor,ref bm a)
    {var row=new Grid{RowSpacing=4};row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.Children.Add(new TextBlock{Text=titulo,FontSize=11.5,Foreground=a.muted});var v=new TextBlock{Text=valor,FontSize=11.5,FontWeight=FontWeights.SemiBold};Grid.SetColumn(v,1);row.Children.Add(v);var barra=new Grid{Height=5,CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(WinColor.FromArgb(40,161,161,170))};barra.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Math.Clamp(frac,0.001,1),GridUnitType.Star)});barra.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Math.Clamp(1-frac,0.001,1),GridUnitType.Star)});barra.Children.Add(new Border{CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(cor)});Grid.SetRow(barra,1);Grid.SetColumnSpan(barra,2);row.Children.Add(barra);a.card.Children.Add(row);}
    private static void mh(string texto,string lado,ref bq a)
    {if(lado==null)return;(lado==a.side?a.favor:a.contra).Add(texto);}

    // Predição explícita: percentual de probabilidade de alta vs queda. Acima de 50 → favorável a CALL.
    internal static string? mi(double pctAlta)
    {
        if (pctAlta>50)return "CALL";
        if (pctAlta<50)return "PUT";
        // Exactly 50 means no direction.
        return null;
    }

    // Texto humano para um feature:
    // candle_0_body → "Vela 1: corpo"; trend_3 → "Movimento 3 velas";
    // distance_support_03 → "Distância do suporte"; pair_bayes_up → "Bayes do par: alta".
    internal static string ml(string feature)
    {var p=(feature??"").Split('_');if(p.Length>=3&&p[0]=="candle"&&int.TryParse(p[1],out var idx)){string t;switch(string.Join("_",p.Skip(2))){case "body":t="corpo";break;case "range":t="amplitude";break;case "upper_wick":t="pavio superior";break;case "lower_wick":t="pavio inferior";break;case "gap":t="abertura";break;default:t="estrutura";break;}return $"Vela {idx + 1}: {t}";} if(p.Length==2&&p[0]=="trend")return "Movimento "+p[1]+" velas";if(feature?.StartsWith("distance_support_")==true)return "Distância do suporte";if(feature?.StartsWith("distance_resistance_")==true)return "Distância da resistência";if(feature?.StartsWith("channel_position_")==true)return "Posição entre níveis";if(feature=="pair_bayes_up")return "Bayes do par: alta";if(feature=="pair_bayes_down")return "Bayes do par: baixa";if(feature=="pair_bayes_neutral")return "Bayes do par: neutro";if(feature=="pair_csv_occurrences")return "Ocorrências históricas do par";return "Variação da amplitude";}
    private sealed class OpRow {
        public string Key { get; set; } = "";
        public string Asset { get; set; } = ""; public string Side { get; set; } = ""; public string Entrada { get; set; } = "";
        public string Time { get; set; } = ""; public string ConfLabel { get; set; } = ""; public int Conf { get; set; }
        public string Result { get; set; } = "";
        public int? CountdownSec { get; set; }
        public LiveTradeRow SourceTrade { get; set; }
        public long SortTs { get; set; }
        public List<LiveEntryCandle> EntryCandles { get; set; }
        public Dictionary<string,double> DirectionProbabilities { get; set; }
        public LiveTreeDecision LiveAlignment { get; set; }
        public int? Support { get; set; }
        public string DecisionMode { get; set; }
    }
    private sealed class ba
    {public static readonly ba rs=new ba();
        /// <summary>
        /// Builds a change signature for a row; a row whose fields here are unchanged gives the
        /// same string.
        /// </summary>
        internal string tg(OpRow o){return $"{o.Key}:{o.Result}:{o.Conf}:{o.EntryCandles?.Count}:{o.Support}:{o.DirectionProbabilities?.Count}";}
        internal (double,double) uk(JsonElement point){return (point.GetProperty("ts").GetDouble(),point.GetProperty("price").GetDouble());}
        /// <summary>
        /// True means the point is unusable: non-finite time, or non-finite or non-positive price.
        /// </summary>
        internal bool ul((double,double) point){return !double.IsFinite(point.Item2)||point.Item2<=0||!double.IsFinite(point.Item1);}
    }
    private sealed class bc
    {public AiCockpitPage uo;public Microsoft.UI.Xaml.Controls.MenuFlyout menu;
        internal void up(string label,string filter){var a=new bd{ur=this,filter=filter};var item=new MenuFlyoutItem{Text=label,Tag=a.filter};item.Click+=a.us;menu.Items.Add(item);}
        internal void uq(object a,Microsoft.UI.Xaml.RoutedEventArgs b){OpsHistoryStore.HideClosed(uo._brokerFilter,uo._displayOpsDay);uo.RebuildOpsTable();}
    }
    private sealed class bd
    {public string filter;public AiCockpitPage.bc ur;
        /// <summary>
        /// Filters starting with "__" are internal tokens (WIN, LOSS, OPEN), so the search box is
        /// cleared and the filter is shown only in the placeholder; plain text is echoed into the
        /// box.
        /// </summary>
        internal void us(object a,Microsoft.UI.Xaml.RoutedEventArgs b){ur.uo._opsFilter=filter ?? string.Empty;if(ur.uo.OpsSearchBox!=null){if(!ur.uo._opsFilter.StartsWith("__",StringComparison.Ordinal)&&ur.uo._opsFilter.Length>0)ur.uo.OpsSearchBox.Text=ur.uo._opsFilter;else ur.uo.OpsSearchBox.Text="";ur.uo.OpsSearchBox.PlaceholderText=ur.uo._opsFilter switch{"__WIN__"=>"Filtro: WIN","__LOSS__"=>"Filtro: LOSS","__OPEN__"=>"Filtro: abertas","" =>"Buscar ativo",_=>"Buscar ativo"};}ur.uo.RebuildOpsTable();}
    }
    private sealed class be
    {public AiCockpitPage ut;public Microsoft.UI.Xaml.Controls.TextBox email;public Microsoft.UI.Xaml.Controls.PasswordBox senha;public Microsoft.UI.Xaml.Controls.TextBlock erro;
        /// <summary>
        /// Setting Cancel keeps the dialog open so the error can be read and the login corrected.
        /// </summary>
        internal void uu(Microsoft.UI.Xaml.Controls.ContentDialog a,Microsoft.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args){var (ok,msg)=EvteTo.Desktop.Services.LocalPrefsStore.SaveBrokerLogin(ut._loginHelpBroker,email.Text,senha.Password);if(!ok){erro.Text=msg;args.Cancel=true;}}
    }
    private sealed class bk
    {public double high;public double low;public double span;public Microsoft.UI.Xaml.Controls.Canvas canvas;public double plotW;public double step;public WinColor laranja;public System.Collections.Generic.List<double> prices;
        /// <summary>
        /// Maps a price to a canvas Y: the range is clamped to [low, high], high lands at 14 and
        /// low at 186 (14+172), so higher prices sit higher. Example: low=1.0, high=1.2, span=0.2,
        /// price 1.15 gives 14+0.05/0.2*172 = 57. span must be nonzero or the result is infinite or
        /// NaN.
        /// </summary>
        internal double vb(double price){var clamped=Math.Clamp(price,low,high);return 14+(high-clamped)/span*172;}
        internal Microsoft.UI.Xaml.Controls.TextBlock vc(string text,WinColor color,double x,double y){var tb=new TextBlock{Text=text,FontSize=8.5,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(color)};var bg=new Border{Child=tb,Padding=new Thickness(4,1,4,1),CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(WinColor.FromArgb(225,18,20,26)),BorderBrush=new SolidColorBrush(WinColor.FromArgb(120,color.R,color.G,color.B)),BorderThickness=new Thickness(1)};Canvas.SetLeft(bg,x);Canvas.SetTop(bg,y);canvas.Children.Add(bg);return tb;}
        /// <summary>
        /// Draws nothing for null, non-finite or out-of-range prices, because vb would clamp them
        /// onto the edge and draw a misleading line.
        /// </summary>
        internal void vd(double? price,WinColor color,string label){if(price is not double p||!double.IsFinite(p)||p<low||p>high)return;var line=new Line{X1=0,X2=plotW,Y1=vb(p),Y2=vb(p),Stroke=new SolidColorBrush(color),StrokeThickness=1.1,StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{4,3},Opacity=.9};canvas.Children.Add(line);vc(label,color,2,vb(p)-15);}
        /// <summary>
        /// A 4-value list is (index1, price1, index2, price2) with indexes mapped to candle
        /// centres; a 2-value list is (startPrice, endPrice) drawn from the left edge to the centre
        /// of the last candle. Any other count draws nothing.
        /// </summary>
        internal void ve(List<double> pts,WinColor color,string label,bool canal=false){if(pts==null||(pts.Count!=2&&pts.Count!=4))return;double x1,x2,y1,y2;if(pts.Count==4){x1=step*pts[0]+step/2;x2=step*pts[2]+step/2;y1=pts[1];y2=pts[3];}else{x1=0;x2=plotW-step/2;y1=pts[0];y2=pts[1];}
            // The label goes about 30 px left of the line end, kept at least 44 px from the right
            // edge. Solid "LTA" or "canal" lines put it just below the end point, all others put
            // it above.
            var line=new Line{X1=x1,X2=x2,Y1=vb(y1),Y2=vb(y2),Stroke=new SolidColorBrush(color),StrokeThickness=canal?1.1:1.6,Opacity=canal?.75:.9};if(canal)line.StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{5,3};canvas.Children.Add(line);vc(label, color, Math.Min(x2 - 30, plotW - 44), vb(y2) + ((label == "LTA" || label == "canal") && !canal ? 3 : -16));}
        internal void vf(double p,WinColor color){if(!double.IsFinite(p)||p<low||p>high)return;var line=new Line{X1=0,X2=plotW,Y1=vb(p),Y2=vb(p),Stroke=new SolidColorBrush(color),StrokeThickness=.8,StrokeDashArray=new Microsoft.UI.Xaml.Media.DoubleCollection{2,4},Opacity=.45};canvas.Children.Add(line);}
        internal Microsoft.UI.Xaml.Controls.TextBlock vg(string text,WinColor color,double x,double y){var tb=new TextBlock{Text=text,FontSize=7,Foreground=new SolidColorBrush(WinColor.FromArgb(200,color.R,color.G,color.B))};Canvas.SetLeft(tb,x);Canvas.SetTop(tb,y);canvas.Children.Add(tb);return tb;}
        /// <summary>
        /// Points with fewer than two values are skipped; X is clamped into the plot so an index
        /// past the last candle stays inside the canvas.
        /// </summary>
        internal void vh(List<List<double>> pts,double esp,double op){if (pts == null || pts.Count < 2) return;var pl = new Microsoft.UI.Xaml.Shapes.Polyline { Stroke = new SolidColorBrush(laranja), StrokeThickness = esp, Opacity = op, StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round };foreach (var p in pts.Where(z => z.Count >= 2)) pl.Points.Add(new Windows.Foundation.Point(Math.Clamp(step * p[0] + step / 2, 0, plotW), vb(p[1])));canvas.Children.Add(pl);}
        /// <summary>
        /// Places point k of the price list in a 46-pixel strip starting 6 px right of the plot
        /// area, spread evenly over prices.Count-1 gaps. With a single price the divisor is zero
        /// and X becomes infinite or NaN.
        /// </summary>
        internal Windows.Foundation.Point vi(double price,int k){return new Windows.Foundation.Point(plotW+6+k*46.0/(prices.Count-1),vb(price));}
    }
}
