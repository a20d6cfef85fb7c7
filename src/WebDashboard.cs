/*
 * Holds, as compile-time string constants, a complete single-page browser dashboard and the emblem
 * used as its icon. The page links its icon from /favicon.svg and draws the same emblem inline in
 * its header. On load, and then every 1000 ms, the page fetches /api/metrics with caching disabled
 * and writes the JSON fields into ring gauges, per-core bars and text rows. Each successful
 * response sets the status pill to Live. A failed request, a non-OK status or a parse error sets
 * it to Offline and leaves the last values on screen. Cards can be reordered by dragging their
 * handle, and the resulting order of data-key values is saved to localStorage and reapplied when
 * the page loads.
 */
namespace CyneVex.Agent;

/// <summary>
/// The class has no fields or methods besides the two constants, so it carries no state and needs
/// no initialization order. Both constants are C# raw string literals, so quotes inside the HTML,
/// CSS and script need no escaping. Content starts on the line after the opening quotes. Because
/// the closing quotes sit at column zero, no leading whitespace is stripped and the markup keeps
/// its indentation. The content must never contain three consecutive double quotes, since that
/// sequence would end the literal.
/// </summary>
internal static class WebDashboard
{
    /// <summary>
    /// The emblem is drawn on a 120×120 viewBox. It has a rounded dark square, then the same open
    /// arc twice: first wide and translucent as a glow, then narrower with the red-to-magenta
    /// gradient on top. A cyan pulse line crosses the middle, and a dot marks the arc's right end
    /// at (88,88). The Html header repeats this drawing inline but names its gradient "emb" rather
    /// than "a", so the inline copy's url() reference has its own id.
    /// </summary>
    public const string FaviconSvg = """
<svg xmlns="http://www.w3.org/2000/svg" width="120" height="120" viewBox="0 0 120 120" fill="none">
  <rect width="120" height="120" rx="26" fill="#070709"/>
  <defs><linearGradient id="a" x1="20" y1="20" x2="100" y2="100" gradientUnits="userSpaceOnUse">
    <stop offset="0" stop-color="#FF1E3C"/><stop offset="1" stop-color="#FF0066"/></linearGradient></defs>
  <path d="M32 88 A40 40 0 1 1 88 88" fill="none" stroke="#FF1E3C" stroke-opacity="0.25" stroke-width="16" stroke-linecap="round"/>
  <path d="M32 88 A40 40 0 1 1 88 88" fill="none" stroke="url(#a)" stroke-width="9" stroke-linecap="round"/>
  <polyline points="38,60 50,60 56,44 64,80 70,52 76,60 84,60" fill="none" stroke="#00E5FF" stroke-width="5" stroke-linecap="round" stroke-linejoin="round"/>
  <circle cx="88" cy="88" r="5.5" fill="#FF0066"/>
</svg>
""";

    /// <summary>
    /// Gauges draw a ring of radius 70 whose dash offset is C*(1-pct/100), with C=2π·70≈439.8. So
    /// 75% leaves ≈110 undrawn and picks amber (green below 60, red from 85), and the -90° rotation
    /// starts the arc at the top. FPS is scaled against 240, so 120 fps fills half, always in cyan.
    /// A core bar is max(3, load·0.68) px, so 100% reaches the 68px row height. Uptime of 90061 s
    /// shows as "1d 1h". Dragging is enabled only from a handle's mousedown. A drop inserts after
    /// the target when moving forward, else before, and saved keys missing from the page are
    /// skipped.
    /// </summary>
    public const string Html = """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>CyneVex</title>
<link rel="icon" type="image/svg+xml" href="/favicon.svg">
<link rel="preconnect" href="https://fonts.googleapis.com">
<link rel="preconnect" href="https://fonts.gstatic.com" crossorigin>
<link href="https://fonts.googleapis.com/css2?family=Orbitron:wght@600;800&family=Rajdhani:wght@500;600;700&display=swap" rel="stylesheet">
<style>
  :root{
    --bg:#050507; --surface:#0c0e14; --surface2:#10131b; --line:#23262f;
    --text:#eef1f6; --muted:#7e8696;
    --red:#FF1E3C; --magenta:#FF0066; --cyan:#00E5FF; --green:#28e07a; --amber:#ffb020;
  }
  *{box-sizing:border-box}
  html,body{margin:0;height:100%}
  body{
    background:var(--bg); color:var(--text);
    font-family:"Rajdhani","Segoe UI",system-ui,sans-serif;
    letter-spacing:.4px; padding:22px; position:relative; min-height:100vh; overflow-x:hidden;
  }
  /* animated carbon backdrop */
  #bg{position:fixed;inset:0;width:100%;height:100%;z-index:-2;display:block}
  body::before{ /* vignette + neon glows over the canvas */
    content:"";position:fixed;inset:0;z-index:-1;pointer-events:none;
    background:
      radial-gradient(1100px 560px at 12% -8%, rgba(255,30,60,.20), transparent 60%),
      radial-gradient(900px 520px at 112% 6%, rgba(0,229,255,.12), transparent 55%),
      radial-gradient(140% 120% at 50% 0%, transparent 55%, rgba(0,0,0,.65) 100%);
  }

  /* ---- header ---- */
  header{display:flex;align-items:center;gap:16px;margin-bottom:6px}
  .emblem{width:48px;height:48px;flex:0 0 auto;filter:drop-shadow(0 0 10px rgba(255,30,60,.5))}
  .brand{font-family:"Orbitron","Rajdhani",sans-serif;font-size:27px;font-weight:800;line-height:1;letter-spacing:3px}
  .brand .a{color:var(--text)}
  .brand .b{color:var(--red);text-shadow:0 0 18px rgba(255,30,60,.7)}
  .tag{color:var(--cyan);font-size:11px;font-weight:600;letter-spacing:4px;margin-top:6px;text-transform:uppercase;opacity:.85}
  .tag .slash{color:var(--magenta)}
  .pill{margin-left:auto;display:flex;align-items:center;gap:9px;
    border:1px solid var(--line);border-radius:4px;padding:8px 16px;font-size:12px;font-weight:700;
    letter-spacing:2px;text-transform:uppercase;background:rgba(12,14,20,.6);backdrop-filter:blur(6px);
    clip-path:polygon(0 0,100% 0,100% 100%,8px 100%,0 calc(100% - 8px))}
  .dot{width:9px;height:9px;border-radius:50%;background:var(--muted)}
  .pill.live{border-color:rgba(40,224,122,.55);color:var(--green)}
  .pill.live .dot{background:var(--green);box-shadow:0 0 12px var(--green);animation:pulse 1.4s ease-in-out infinite}
  .pill.off{border-color:rgba(255,30,60,.55);color:var(--red)}
  .pill.off .dot{background:var(--red);box-shadow:0 0 10px var(--red)}
  @keyframes pulse{0%,100%{opacity:1;transform:scale(1)}50%{opacity:.45;transform:scale(.78)}}
  .hint{color:var(--muted);font-size:11px;letter-spacing:1px;margin:0 0 18px 64px;text-transform:uppercase}

  /* ---- card grid ---- */
  .grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:16px}
  .card{
    position:relative;background:linear-gradient(180deg,var(--surface),var(--surface2));
    padding:16px;transition:transform .18s,box-shadow .18s;
    clip-path:polygon(0 0,calc(100% - 17px) 0,100% 17px,100% 100%,17px 100%,0 calc(100% - 17px));
  }
  .card::after{ /* neon angular frame via mask trick (follows the clipped shape) */
    content:"";position:absolute;inset:0;padding:1px;pointer-events:none;clip-path:inherit;
    background:linear-gradient(135deg,rgba(255,30,60,.85),rgba(255,0,102,.55) 45%,rgba(0,229,255,.45));
    -webkit-mask:linear-gradient(#000 0 0) content-box,linear-gradient(#000 0 0);
    -webkit-mask-composite:xor;mask-composite:exclude;
  }
  .card:hover{transform:translateY(-3px);box-shadow:0 10px 30px rgba(255,0,102,.18),0 0 0 1px rgba(0,229,255,.12)}
  .card.dragging{opacity:.45}
  .card.drag-over{box-shadow:0 0 0 2px var(--cyan),0 0 24px rgba(0,229,255,.35)}
  .chead{display:flex;align-items:center;gap:9px;margin-bottom:12px;padding-bottom:9px;
    border-bottom:1px solid rgba(255,255,255,.06)}
  .chead h3{margin:0;font-family:"Orbitron","Rajdhani",sans-serif;font-size:11px;letter-spacing:2.5px;
    color:var(--text);font-weight:600;text-transform:uppercase}
  .chead::before{content:"";width:3px;height:13px;background:linear-gradient(180deg,var(--red),var(--magenta));
    box-shadow:0 0 8px rgba(255,30,60,.8);flex:0 0 auto;border-radius:1px}
  .handle{margin-left:auto;cursor:grab;color:var(--muted);user-select:none;font-size:18px;line-height:1;
    letter-spacing:-3px;opacity:.5;transition:opacity .15s,color .15s,text-shadow .15s}
  .handle:hover{opacity:1;color:var(--cyan);text-shadow:0 0 10px var(--cyan)}
  .handle:active{cursor:grabbing}

  /* ---- gauges ---- */
  .gauge{position:relative;width:166px;height:166px;margin:2px auto 0}
  .gauge .val{position:absolute;inset:0;display:flex;flex-direction:column;align-items:center;justify-content:center}
  .gauge .num{font-family:"Orbitron","Rajdhani",sans-serif;font-size:36px;font-weight:800;line-height:1;
    text-shadow:0 0 18px rgba(0,229,255,.25)}
  .gauge .unit{font-size:11px;color:var(--muted);letter-spacing:2px;margin-top:3px;text-transform:uppercase}
  .meta{display:flex;justify-content:space-between;margin-top:14px;font-size:13px;color:var(--muted);letter-spacing:1px}
  .meta b{color:var(--text);font-weight:700}

  .bars{display:grid;grid-template-columns:repeat(8,1fr);gap:5px;align-items:end;height:68px;margin-top:4px}
  .bars i{display:block;width:100%;background:linear-gradient(180deg,var(--cyan),var(--magenta));
    border-radius:2px 2px 0 0;min-height:3px;transition:height .25s;box-shadow:0 0 8px rgba(0,229,255,.35)}

  .rows{display:flex;flex-direction:column;gap:12px}
  .row{display:flex;justify-content:space-between;font-size:14px;letter-spacing:.5px}
  .row span{color:var(--muted);text-transform:uppercase;font-size:12px;letter-spacing:1.5px}
  .row b{font-weight:700}
  .full{grid-column:1/-1}
  footer{margin-top:22px;color:var(--muted);font-size:11px;text-align:center;letter-spacing:3px;text-transform:uppercase}
  footer .b{color:var(--red)}
</style>
</head>
<body>
<canvas id="bg"></canvas>
<header>
  <svg class="emblem" viewBox="0 0 120 120" fill="none">
    <defs><linearGradient id="emb" x1="20" y1="20" x2="100" y2="100" gradientUnits="userSpaceOnUse">
      <stop offset="0" stop-color="#FF1E3C"/><stop offset="1" stop-color="#FF0066"/></linearGradient></defs>
    <path d="M32 88 A40 40 0 1 1 88 88" fill="none" stroke="#FF1E3C" stroke-opacity="0.25" stroke-width="16" stroke-linecap="round"/>
    <path d="M32 88 A40 40 0 1 1 88 88" fill="none" stroke="url(#emb)" stroke-width="9" stroke-linecap="round"/>
    <polyline points="38,60 50,60 56,44 64,80 70,52 76,60 84,60" fill="none" stroke="#00E5FF" stroke-width="5" stroke-linecap="round" stroke-linejoin="round"/>
    <circle cx="88" cy="88" r="5.5" fill="#FF0066"/>
  </svg>
  <div>
    <div class="brand"><span class="a">CORE</span><span class="b">STREAM</span></div>
    <div class="tag"><span class="slash">//</span> <span id="machine">connecting</span> <span class="slash">·</span> Live PC Telemetry</div>
  </div>
  <div class="pill off" id="pill"><span class="dot"></span><span id="pillText">Offline</span></div>
</header>
<p class="hint">⠿ Drag any card handle to rearrange — layout is saved</p>

<div class="grid" id="grid">
  <div class="card" data-key="cpu"><div class="chead"><h3>CPU</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="gauge" id="cpuG"></div>
    <div class="meta"><span><b id="cpuTemp">—</b> °C</span><span><b id="cpuClock">—</b> MHz</span></div>
  </div>
  <div class="card" data-key="gpu"><div class="chead"><h3>GPU</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="gauge" id="gpuG"></div>
    <div class="meta"><span><b id="gpuTemp">—</b> °C</span><span><b id="gpuVram">—</b> VRAM</span></div>
  </div>
  <div class="card" data-key="mem"><div class="chead"><h3>Memory</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="gauge" id="memG"></div>
    <div class="meta"><span><b id="memUsed">—</b> GB used</span><span><b id="memTotal">—</b> GB</span></div>
  </div>
  <div class="card" data-key="fps"><div class="chead"><h3>FPS</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="gauge" id="fpsG"></div>
    <div class="meta full" style="justify-content:center"><span id="fgApp">—</span></div>
  </div>

  <div class="card full" data-key="cores"><div class="chead"><h3>CPU Cores</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="bars" id="cores"></div>
  </div>

  <div class="card" data-key="net"><div class="chead"><h3>Network</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="rows">
      <div class="row"><span>Download</span><b id="netDown">—</b></div>
      <div class="row"><span>Upload</span><b id="netUp">—</b></div>
    </div>
  </div>
  <div class="card" data-key="disk"><div class="chead"><h3>Disk</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="rows">
      <div class="row"><span>Used</span><b id="diskUsed">—</b></div>
      <div class="row"><span>Activity</span><b id="diskAct">—</b></div>
    </div>
  </div>
  <div class="card" data-key="sys"><div class="chead"><h3>System</h3><span class="handle" title="Drag to move">⠿</span></div>
    <div class="rows">
      <div class="row"><span>Uptime</span><b id="uptime">—</b></div>
      <div class="row"><span>Processes</span><b id="procs">—</b></div>
      <div class="row"><span>OS</span><b id="os">—</b></div>
    </div>
  </div>
</div>

<footer>CYNEVEX AGENT <span class="b">//</span> Republic of Performance <span class="b">//</span> 1 Hz Live</footer>

<script>
/* ---- animated carbon backdrop: scrolling grid + red glow + drifting cyan scanline ---- */
(function(){
  const c=document.getElementById("bg"), x=c.getContext("2d");
  let w,h,t=0;
  function size(){w=c.width=innerWidth;h=c.height=innerHeight;}
  addEventListener("resize",size);size();
  function draw(){
    t+=1; x.clearRect(0,0,w,h);
    // perspective-ish scrolling grid
    const g=46, off=(t*0.6)%g;
    x.strokeStyle="rgba(120,140,170,0.06)";x.lineWidth=1;x.beginPath();
    for(let yy=-g+off;yy<h;yy+=g){x.moveTo(0,yy);x.lineTo(w,yy);}
    for(let xx=(-(t*0.25)%g);xx<w;xx+=g){x.moveTo(xx,0);x.lineTo(xx,h);}
    x.stroke();
    // red radial glow drifting
    const gx=w*0.18+Math.sin(t*0.004)*60, gy=h*0.0+80;
    let rg=x.createRadialGradient(gx,gy,0,gx,gy,420);
    rg.addColorStop(0,"rgba(255,30,60,0.10)");rg.addColorStop(1,"rgba(255,30,60,0)");
    x.fillStyle=rg;x.fillRect(0,0,w,h);
    // drifting cyan scan line
    const sy=(t*1.1)%(h+200)-100;
    let lg=x.createLinearGradient(0,sy-1,0,sy+1);
    lg.addColorStop(0,"rgba(0,229,255,0)");lg.addColorStop(.5,"rgba(0,229,255,0.22)");lg.addColorStop(1,"rgba(0,229,255,0)");
    x.fillStyle=lg;x.fillRect(0,sy-1,w,2);
    requestAnimationFrame(draw);
  }
  draw();
})();

/* ---- gauges ---- */
const NS="http://www.w3.org/2000/svg", R=70, C=2*Math.PI*R;
function makeGauge(el,unit){
  const svg=document.createElementNS(NS,"svg");
  svg.setAttribute("viewBox","0 0 160 160");svg.setAttribute("width","166");svg.setAttribute("height","166");
  svg.style.transform="rotate(-90deg)";
  const track=document.createElementNS(NS,"circle");
  for(const[k,v]of Object.entries({cx:80,cy:80,r:R,fill:"none",stroke:"#1b1f29","stroke-width":11}))track.setAttribute(k,v);
  const arc=document.createElementNS(NS,"circle");
  for(const[k,v]of Object.entries({cx:80,cy:80,r:R,fill:"none","stroke-width":11,"stroke-linecap":"round"}))arc.setAttribute(k,v);
  arc.setAttribute("stroke-dasharray",C);arc.setAttribute("stroke-dashoffset",C);
  arc.style.transition="stroke-dashoffset .35s, stroke .35s, filter .35s";
  svg.append(track,arc);
  el.innerHTML="";el.append(svg);
  const v=document.createElement("div");v.className="val";
  v.innerHTML='<div class="num">—</div><div class="unit">'+unit+'</div>';
  el.append(v);
  return {arc,num:v.querySelector(".num")};
}
function hex(p){return p>=85?"#FF1E3C":p>=60?"#ffb020":"#28e07a";}
function setGauge(g,pct,text,fixedColor){
  pct=Math.max(0,Math.min(100,pct||0));
  const col=fixedColor||hex(pct);
  g.arc.setAttribute("stroke-dashoffset",C*(1-pct/100));
  g.arc.setAttribute("stroke",col);
  g.arc.style.filter="drop-shadow(0 0 6px "+col+")";
  g.num.textContent=text;
}
const cpuG=makeGauge(document.getElementById("cpuG"),"%"),
      gpuG=makeGauge(document.getElementById("gpuG"),"%"),
      memG=makeGauge(document.getElementById("memG"),"%"),
      fpsG=makeGauge(document.getElementById("fpsG"),"fps");

const coresEl=document.getElementById("cores");
function setCores(loads){
  if(coresEl.children.length!==loads.length){
    coresEl.innerHTML="";loads.forEach(()=>coresEl.append(document.createElement("i")));
  }
  loads.forEach((l,i)=>coresEl.children[i].style.height=Math.max(3,(l||0)*0.68)+"px");
}
const $=id=>document.getElementById(id);
function fmtUptime(s){s=Math.floor(s||0);const d=s/86400|0,h=(s%86400)/3600|0,m=(s%3600)/60|0;
  return d>0?d+"d "+h+"h":h>0?h+"h "+m+"m":m+"m";}

function offline(){ $("pill").className="pill off";$("pillText").textContent="Offline"; }
async function tick(){
  try{
    const r=await fetch("/api/metrics",{cache:"no-store"});
    if(!r.ok)throw 0;
    const m=await r.json();
    $("pill").className="pill live";$("pillText").textContent="Live";
    $("machine").textContent=m.machineName||"";

    setGauge(cpuG,m.cpu?.loadPercent,Math.round(m.cpu?.loadPercent||0));
    $("cpuTemp").textContent=m.cpu?.temperatureC!=null?Math.round(m.cpu.temperatureC):"—";
    $("cpuClock").textContent=m.cpu?.clockMhz!=null?Math.round(m.cpu.clockMhz):"—";

    setGauge(gpuG,m.gpu?.loadPercent,Math.round(m.gpu?.loadPercent||0));
    $("gpuTemp").textContent=m.gpu?.temperatureC!=null?Math.round(m.gpu.temperatureC):"—";
    $("gpuVram").textContent=m.gpu?.memoryUsedMb!=null&&m.gpu?.memoryTotalMb!=null
      ?Math.round(m.gpu.memoryUsedMb/1024)+"/"+Math.round(m.gpu.memoryTotalMb/1024)+"G":"—";

    setGauge(memG,m.memory?.loadPercent,Math.round(m.memory?.loadPercent||0));
    $("memUsed").textContent=(m.memory?.usedGb||0).toFixed(1);
    $("memTotal").textContent=(m.memory?.totalGb||0).toFixed(0);

    const fps=m.fps;
    setGauge(fpsG,fps!=null?Math.min(fps/240*100,100):0,fps!=null?Math.round(fps):"—","#00E5FF");
    $("fgApp").textContent=m.foregroundApp||"—";

    setCores(m.cpu?.coreLoads||[]);

    $("netDown").textContent=(m.network?.downloadMbps||0).toFixed(1)+" Mb/s";
    $("netUp").textContent=(m.network?.uploadMbps||0).toFixed(1)+" Mb/s";
    $("diskUsed").textContent=m.disk?.totalGb?Math.round(m.disk.usedGb)+"/"+Math.round(m.disk.totalGb)+" GB":"—";
    $("diskAct").textContent=m.disk?.activityPercent!=null?Math.round(m.disk.activityPercent)+"%":"—";
    $("uptime").textContent=fmtUptime(m.uptimeSeconds);
    $("procs").textContent=m.processCount||"—";
    $("os").textContent=m.osName||"—";
  }catch(e){offline();}
}
tick();setInterval(tick,1000);

/* ---- drag-to-rearrange cards (handle only), order persisted ---- */
const grid=document.getElementById("grid"), ORDER_KEY="cs_card_order_v1";
let dragEl=null;
function saveOrder(){
  localStorage.setItem(ORDER_KEY,JSON.stringify([...grid.children].map(c=>c.dataset.key)));
}
function loadOrder(){
  try{
    (JSON.parse(localStorage.getItem(ORDER_KEY)||"[]")).forEach(k=>{
      const el=grid.querySelector('[data-key="'+k+'"]'); if(el) grid.append(el);
    });
  }catch(e){}
}
grid.querySelectorAll(".card").forEach(card=>{
  const h=card.querySelector(".handle");
  h.addEventListener("mousedown",()=>card.draggable=true);
  document.addEventListener("mouseup",()=>card.draggable=false);
  card.addEventListener("dragstart",e=>{dragEl=card;card.classList.add("dragging");e.dataTransfer.effectAllowed="move";});
  card.addEventListener("dragend",()=>{
    card.classList.remove("dragging");card.draggable=false;
    grid.querySelectorAll(".drag-over").forEach(c=>c.classList.remove("drag-over"));
    dragEl=null;saveOrder();
  });
  card.addEventListener("dragover",e=>{e.preventDefault();if(dragEl&&card!==dragEl)card.classList.add("drag-over");});
  card.addEventListener("dragleave",()=>card.classList.remove("drag-over"));
  card.addEventListener("drop",e=>{
    e.preventDefault();card.classList.remove("drag-over");
    if(!dragEl||card===dragEl)return;
    const cards=[...grid.children], di=cards.indexOf(dragEl), ti=cards.indexOf(card);
    if(di<ti)card.after(dragEl);else card.before(dragEl);
    saveOrder();
  });
});
loadOrder();
</script>
</body>
</html>
""";
}
