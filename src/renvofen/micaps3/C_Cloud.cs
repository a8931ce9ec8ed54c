/*
 * Loads a gridded byte image file, colors it with a 256-entry palette read from a text file, and
 * draws it on the map in one of three ways chosen by property.显示方法: a projected 8-bit bitmap (1),
 * a per-pixel resampled bitmap (0), or filled polygons returned by the native readByteShadData
 * (any other value). ReadFile parses the whitespace-separated header line, picks the palette file,
 * reads the whole file into cloudData, builds cloudBitmap through reDrawCloud and sets up the
 * color legend cB. Draw compares the current property and map state with cached values (make_bl,
 * projID, palFile, oldDisMinValue, oldTranspert) to decide whether the bitmap must be rebuilt
 * before it is drawn. A WinForms timer, started by Draw when monitor display is on, flashes the
 * monitor polygons in mspLine and can reload the newest file in the same directory.
 * getDateTimeFromFilename and getFilenameByTimeInterval step through sibling files by times parsed
 * from their names.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
namespace renvofen.micaps3{
	/// <summary>
	/// C_Cloud 的摘要说明。
	/// </summary>
	public class C_Cloud:C_ChartBase,IDataChangedBySelf
	{
		//****数据修改框架所必需的****
		private DataChangedBySelf dataChangedHandler=null;
		/// <summary>
		/// Custom accessors keep all subscribers in dataChangedHandler; the timer tick invokes it
		/// after an automatic reload.
		/// </summary>
		public event DataChangedBySelf DataChanged{
			add{
				dataChangedHandler=(DataChangedBySelf)System.Delegate.Combine(dataChangedHandler,value);
			}
			remove{
				// Removing from an empty handler list is skipped instead of calling
				// Delegate.Remove on null.
				if(dataChangedHandler!=null)dataChangedHandler=(DataChangedBySelf)System.Delegate.Remove(dataChangedHandler,value);
			}
		}
		//**数据修改框架所必需的****
		//**** 本map独有的数据结构****
		private C_Cloud_Property property;

		/// <summary>
		/// Draw does nothing unless this is true; the constructor sets it and nothing in this class
		/// clears it.
		/// </summary>
		private bool state;			// true - state == in use
		private string file_description;	// file description

		/// <summary>
		/// Cached rendering of cloudData, rebuilt by reDrawCloud and disposed and set to null when
		/// the map switches to projection type 1004.
		/// </summary>
		private Bitmap cloudBitmap;



		/// <summary>
		/// Legend control; ReadFile attaches it to the map view, and beforeDispose adds its height
		/// back to GlobalRes.currentHeight before disposing it.
		/// </summary>
		private ColorLegend cB=new ColorLegend();

		/// <summary>
		/// Bounding box of the image in map memory coordinates, from getPicScope or from the two
		/// corner points; callers reset it to MaxValue/MinValue before each scan so any projected
		/// point replaces the start values.
		/// </summary>
		private float		minx;			// x,y 屏幕坐标对应图象边缘
		private float		miny;
		private float		maxx;
		private float		maxy;
		/// <summary>
		/// Scratch coordinates shared by Draw and the reDrawCloud variants; their values do not
		/// survive between calls in any meaningful way.
		/// </summary>
		private float		xx1;			// 右下，左下
		private float		yy1;		
		private float		xx2;			// 右下，左
		private float		yy2;
		
		private float		xx3;
		private float		yy3;
		private float		xx4;
		private float		yy4;
		private float		xx5;
		private float		yy5;
		
		/// <summary>
		/// Zoom at the last bitmap build; the starting value -1 tells Draw that nothing has been
		/// built yet, so it captures the map center, projection and zoom.
		/// </summary>
		private float		make_bl = -1f;		// 生成位图时的显示比例
		
		/// <summary>
		/// Holds every byte of the file, header text included; a pixel at row j, column i is read
		/// at offset 149+j*width+i.
		/// </summary>
		private byte[]		cloudData;
		/// <summary>
		/// Grid bounds and steps from header fields 13 to 18; a source row is found as
		/// (lat-slat)/latInter and a column as (lon-slon)/lonInter.
		/// </summary>
		private float		slon ;
		private float		elon ;
		private float		slat ;
		private float		elat ;
		private float		lonInter ;
		private float		latInter ;
		private float		slonOld ;
		private float		elonOld ;
		private float		elatOld ;
		private float		slatOld ;
		/// <summary>
		/// Date and time fields from header tokens 4 to 8.
		/// </summary>
		private int			iy;
		private int			im ;
		private int			id ;
		private int			ih ;
		private int			iminute ;
		/// <summary>
		/// Grid size; these defaults are replaced by header fields 12 (height) and 11 (width) in
		/// ReadFile.
		/// </summary>
		private int			height=1200;
		private int			width=1600;
		/// <summary>
		/// Subtracted together with 9 from the native result length in img2Isoline and
		/// img2Isoline1.
		/// </summary>
		private int			isiz ;
		private int			jsiz ;
		/// <summary>
		/// Polygon buffers filled by the native call: spLine for display mode 2, mspLine for the
		/// monitor outline. Each record starts with a point count; a negative count ends the list.
		/// </summary>
		private float[]		spLine=null;
		private float[]		mspLine=null;
		private string		cloudFilename;
		/// <summary>
		/// Sampling step in source cells for the per-pixel path; taken from property.精度.
		/// </summary>
		private int			grid;
		private int			projID;
		private float		centerLon;
		private float		centerLat;
		/// <summary>
		/// DENSITY scales the number of horizontal sub-steps per cell; scale divides pixel
		/// distances, and dis=1/scale multiplies them back.
		/// </summary>
		private float		DENSITY=1f;
		private float		scale=1.0f;	
		/// <summary>
		/// From header field 9; selects the palette prefix and is compared with property.监视产品 for
		/// monitoring.
		/// </summary>
		private int			productID;
		private int			colorPalID;
		/// <summary>
		/// True once mspLine has been computed for the current 监视数值; Draw clears it when that value
		/// changes so the native analysis runs again.
		/// </summary>
		private	bool		haveAnalysisMonitor;
		private float		monitorValue;
		/// <summary>
		/// Ticks every 500 ms once Draw enables it; see monitorTimer_tick.
		/// </summary>
		private	System.Windows.Forms.Timer		monitorTimer =new System.Windows.Forms.Timer();
		/// <summary>
		/// Cycles 1 to 5 to change the outline color on each tick.
		/// </summary>
		private int			timerOrder;
		/// <summary>
		/// Milliseconds counted toward the auto-update interval; Draw resets it on each call.
		/// </summary>
		private int			sumRefreashTime;
		private string		ChosenFile;
		/// <summary>
		/// Recomputed on each Draw from the checks there; true means reDrawCloud runs before
		/// drawing.
		/// </summary>
		public	bool		needRedrawCloud;


		/// <summary>
		/// Palette file name without its path; when it differs from property.调色板, Draw reloads the
		/// palette.
		/// </summary>
		private string		palFile="V-01.pal";
		/// <summary>
		/// Each row holds blue, green, red in columns 0, 1, 2: every use builds
		/// Color.FromArgb(color[i,2], color[i,1], color[i,0]).
		/// </summary>
		private int [,]		color =new int[256,3];

		/// <summary>
		/// Last seen 显示最小值 and 透明度; a difference in Draw forces a rebuild.
		/// </summary>
		private int			oldDisMinValue	;
		private int			oldTranspert ;
		/// <summary>
		/// Native analysis; callers read element 0 of the returned float block as a length and copy
		/// data starting at element 2.
		/// </summary>
		[DllImport("micapsBaseA.dll", EntryPoint="readByteShadData",  CallingConvention = CallingConvention.StdCall)]
		unsafe public static extern float* readByteShadData(string file,int jplus,int lineNum,float lineVal);

		//**** 本map独有的数据结构 *****
		/// <summary>
		/// C_CLoud 的构造函数
		/// </summary>	
		public C_Cloud()
		{
			// DeadDateTime is a base-class member; MinValue is set here for every new layer.
			DeadDateTime=DateTime.MinValue;
			state=true;
			property= new C_Cloud_Property();
			// grid and monitorValue start from the property defaults so the first Draw sees no
			// change in the monitor value.
			grid=property.精度;
			monitorValue=property.监视数值;
			monitorTimer.Enabled=false;
			// The timer stays off until Draw decides monitoring is shown.
			monitorTimer.Interval=500;
			monitorTimer.Tick+=new EventHandler(monitorTimer_tick);

		}
		~ C_Cloud()
		{
		}
		/// <summary>
		/// 释放地图对象中使用到的用户的内存
		/// </summary>
		public override void beforeDispose()
		{
			//remove this monitorTimer event.
			if(monitorTimer.Enabled){			
				// The tick handler draws on map.ViewWidget, so it is stopped before the layer's
				// resources go away.
				monitorTimer.Stop();
				monitorTimer.Enabled=false;
			}
			GlobalRes.userMessage4StatusBar="";

			if(cB!=null){
				// The legend's height is added back to the shared stacking offset before the
				// control is disposed.
				GlobalRes.currentHeight+=cB.Height;
				cB.Dispose();
			}

		}

		// 显示次序值（2000-2999 保留给系统）
		/// <summary>
		/// 显示次序 （2000－2999保留）
		/// </summary>
		protected static int z_order = 13;
		/// <summary>
		/// Backed by a static field, so setting it on one instance changes the value for every
		/// C_Cloud.
		/// </summary>
		public override int Z_Order 
		{
			get 
			{
				return z_order;
			}
			set 
			{
				z_order = value;
			}
		}
		/// <summary>
		/// 添加图层至列表 （不需修改） 
		/// </summary>
		/// <param name="list">图层列表</param>
		public override void AddLayer(ArrayList list)
		{

			LayerZOrder order=new LayerZOrder();
			order.obj=this;
			// The layer list gets a fixed order of 23, not the Z_Order value.
			order.zOrder=23;
			list.Add( order);
		}



		/// <summary>
		/// Only the legend's visibility is toggled; cloud drawing itself is not affected.
		/// </summary>
		public override void setIsShown(bool show){
			if(cB==null)return;
			if(!show){
				cB.Visible=false;
			}
			else{
				cB.Visible=true;
			}
		}
		/// <summary>
		/// 改变颜色条
		/// </summary>
		private void setColorBar(){
			Bitmap barBitmap;
			// Bitmap creation throws for a zero-size legend; the legend is then left as it was.
			try{
				barBitmap=new Bitmap(cB.Width,cB.Height);
			}
			catch{return;}
			Graphics g = Graphics.FromImage(barBitmap);
			// Pixels per palette entry after a 30-pixel margin; for a legend 800 wide,
			// (800-30)/256 = 3. Below 286 pixels this is 0 and the swatches have no width.
			int wd=(cB.Width-30)/256;
			SolidBrush bsh=new SolidBrush(Color.Black);
			Font font=new Font("Times new Roma",9);
			for(int co=0;co<256;co++){
				bsh.Color=Color.FromArgb(color[co,2],color[co,1],color[co,0]);
				g.FillRectangle(
					bsh,
					new Rectangle(15+co*wd,12,wd,13));
				// Labels and tick marks at entries 0, 64, 128, 192 and 255.
				if(co==255 || co%64==0){
					g.DrawString(co.ToString(),
						font,
						Brushes.Black,
						new PointF(5+co*wd,25));
					g.DrawLine(Pens.Black, 15+co*wd,25,15+co*wd,29);
				}
			}
			bsh.Dispose();
			font.Dispose();
			g.Dispose();
			// The new bitmap is handed to the legend; the previous one is not disposed here.
			cB.colorBarBitmap=barBitmap;

			cB.Visible=true;


			// Placed at the shared vertical offset, then redrawn and raised above sibling
			// controls.
			cB.Location=new Point(0,(int)GlobalRes.currentHeight);
			cB.Invalidate();
			cB.BringToFront();
		}

		/// <summary>
		/// 定时器，调用图柱重画
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void monitorTimer_tick(object sender,EventArgs e){
		
			// Values run 1 to 5; 5 matches no color test below and keeps the starting red, so
			// colors go red, blue, blue-violet, green, red.
			timerOrder ++;
			if(timerOrder >5 ){
				timerOrder=1;
			}
			Pen pp;

			// Draws straight onto the view widget outside the normal paint, so the flashing
			// outline shows without a full repaint; the Graphics is released in finally.
			Graphics tg=map.ViewWidget.CreateGraphics();

			try{

				if(mspLine!=null){
					int i=0;
					float pnum;
					float xxx=0,yyy=0,xx0,yy0;
					PointF []mapPoint;
					// mspLine record: count, two floats that are read and then overwritten, then
					// count x/y pairs converted to screen points with ScrTY.
					while(i<mspLine.Length-1){
						pnum=mspLine[i++];
						xxx=mspLine[i++];
						yyy=mspLine[i++];
						// A negative count marks the end of the records.
						if(pnum<0){
							break;
						}
						mapPoint=new PointF[(int)pnum];
						for(int j=0;j<pnum;j++){
							xx0=mspLine[i++];
							yy0=mspLine[i++];
							map.ScrTY(xx0,yy0,ref xxx,ref yyy);
							mapPoint[j].X=xxx;
							mapPoint[j].Y=yyy;
						}
						pp=new Pen(Color.Red);
						if(timerOrder==1)pp.Color=Color.Red;
						if(timerOrder==2)pp.Color=Color.Blue;
						if(timerOrder==3)pp.Color=Color.BlueViolet;
						if(timerOrder==4)pp.Color=Color.Green;
		
						pp.Width=4;
						tg.DrawPolygon(pp,mapPoint);		
						pp.Dispose();
					}
				}
	
			}
			finally{
				if(tg!=null)tg.Dispose();
			}
			// With auto update on, 500 ms is added per tick; at 更新时间=5 the limit is 300000 ms,
			// first passed on tick 601.
			if(property.自动更新){

				sumRefreashTime+=monitorTimer.Interval;
				if(sumRefreashTime>property.更新时间*60000){
					// Directory and extension come from cb_filename, so ReadFile must have set it
					// before auto update can run.
					string directory=cb_filename.Substring(0,cb_filename.LastIndexOf('\\'));
					string extension=cb_filename.Substring(cb_filename.LastIndexOf('.'),cb_filename.Length-cb_filename.LastIndexOf('.'));
					string[] fileList;
					if(extension!=null){
						fileList=Directory.GetFiles(directory,"*"+extension);
					}
					else{
						fileList=Directory.GetFiles(directory,"*.*");
					}
					// Names are sorted and the last one is taken as the newest file.
					Array.Sort(fileList);

					string sf=fileList[fileList.Length-1];
					// A reload happens only when the newest name differs; ReadFile then sets
					// cb_filename to it, so the same file is not reloaded on the next interval.
					if(sf!=cb_filename){
						ReadFile(sf);
						GlobalRes.currentGraphics.Refresh();
						// Subscribers get fixed strings; with none, a message box is shown unless
						// GlobalRes.noMessageBox is set.
						if(this.dataChangedHandler==null){
							if(!GlobalRes.noMessageBox)MessageBox.Show("空接口函数调用");							
						}
						else{
							dataChangedHandler("CHANGED_DATA_BY_MYSELF","null");
						}
					}
					// The counter restarts whether or not a newer file was found.
					sumRefreashTime=0;

				}
			}
		}

		private void readPal(string filename){
			int i,j,k;
			// With no palette file, a ramp is built from red (entry 0) to green (entry 255);
			// palFile and 调色板 are left unchanged on this path.
			if(!File.Exists(filename)){
				for(i=0;i<256;i++){
					color[i,0]=0;
					color[i,1]=i;
					color[i,2]=255-i;
				}
				return;
			}
			string sLine;
		
			StreamReader sr=new StreamReader(filename);
			try{
			char[] cArray={' '};

			string[] str,str2;
			// The first line is a header and is only echoed to the console.
			sLine=sr.ReadLine();
			str=sLine.Split(cArray);
			foreach(string s in str){
				System.Console.WriteLine(s);
			}
			// Exactly 256 more lines are read; a shorter file gives a null line and an exception,
			// with the reader still closed in finally.
			for(i=0;i<256;i++){
				sLine=sr.ReadLine();
				str=sLine.Split(cArray);	
				str2=sLine.Split(cArray);
				j=0;
				// Empty tokens from repeated spaces are squeezed out so str2[1..3] are the three
				// values after the first token; for "  5 10 20 30" they are 10, 20, 30.
				for(k=0;k<str.Length;k++){
					if(str[k]!=""){
						str2[j]=str[k];
						j++;
					}
				}
				color[i,0]=Convert.ToInt32(str2[1]);
				color[i,1]=Convert.ToInt32(str2[2]);
				color[i,2]=Convert.ToInt32(str2[3]);
			}

			}
			finally{
				sr.Close();
			}
			// Stores the part after the last backslash in both property.调色板 and palFile, so the
			// next Draw sees no palette change.
			string stemp=filename.Substring(filename.LastIndexOf('\\')+1,filename.Length-filename.LastIndexOf('\\')-1);
			this.property.调色板=stemp;
			palFile=stemp;
		}

		/// <summary>
		/// 将对象所拥有的属性性传递出来 （必需） 
		/// </summary>
		/// <returns>对象属性</returns>
		public override Object GetPropertyInstance()
		 {
			 return property; 
		 } 

		/// <summary>
		/// 对象说明 
		/// </summary>
		/// <returns></returns>
		public override string Description()
		{
			return(file_description); 
		}
 
		public override void Draw(Graphics pDC){

			if(state){
				// A new monitor value invalidates the old outline so it is recomputed below.
				if(property.监视数值!=monitorValue){
					haveAnalysisMonitor=false;
					monitorValue=property.监视数值;
				}
				// For a positive product id the product must also match 监视产品; otherwise only 监视显示
				// decides.
				if( this.productID >0){
					if(productID==property.监视产品
					   && property.监视显示){
						if(!haveAnalysisMonitor){
							haveAnalysisMonitor=true;
							// Runs the native analysis on cb_filename to fill mspLine.
							img2Isoline1(cb_filename);
							sumRefreashTime=0;
						}
						// Each Draw with monitoring on restarts the auto-update count, so the
						// interval runs from the last Draw.
						monitorTimer.Enabled=true;
						monitorTimer.Start();
						sumRefreashTime=0;
					}
					else{
						monitorTimer.Stop();
						monitorTimer.Enabled=false;
					}
				}
				else{
					if(property.监视显示){
						if(!haveAnalysisMonitor){
							haveAnalysisMonitor=true;
							img2Isoline1(cb_filename);
						}
						monitorTimer.Enabled=true;
						monitorTimer.Start();
						sumRefreashTime=0;
					}
					else{
						monitorTimer.Stop();
						monitorTimer.Enabled=false;
					}
				}
				// Starts false; each following check can set it.
				needRedrawCloud=false;
				// Nearest-neighbor scaling keeps palette pixels as solid blocks when the bitmap is
				// stretched.
				pDC.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				//但是同时还有一个问题产生了，由于它参考的是左上角对齐时的坐标，如果不加上一段CLIP语句是不正确的
				//CLIP区域就是从Map一进来就确认的区域；将这个区域传递到Plot上db

				pDC.Clip = new Region(new Rectangle(0,0,map.MaxImgX,map.MaxImgY));

				// A palette change reloads the palette, rebuilds the legend and forces a new
				// bitmap.
				if(palFile!=property.调色板){
					readPal(property.palPath+this.property.调色板);
					setColorBar();
					needRedrawCloud=true;
				}
				// First Draw after construction: captures the map state that later checks compare
				// against.
				if(make_bl<0){
					centerLat=map.CenterLat;
					centerLon=map.CenterLon;
					projID=map.projType;
					make_bl = map.zoomBL;
					needRedrawCloud=true;
					palFile=property.调色板;
					needRedrawCloud=true;
				}
				// Zooming in past the zoom of the previous Draw forces a rebuild; zooming out
				// reuses the bitmap and scales it down.
				if(make_bl>0 && make_bl < map.zoomBL)
				{
					needRedrawCloud=true;
				}
				if(oldDisMinValue!=this.property.显示最小值){
					oldDisMinValue=this.property.显示最小值;
					needRedrawCloud=true;
				}
				if(oldTranspert!=property.透明度){
					oldTranspert=property.透明度;
					needRedrawCloud=true;
				}

				// Above zoom 60 rebuilds are suppressed, unless a projection change below or a
				// missing bitmap forces one again.
				if(this.map.zoomBL>60){
					needRedrawCloud=false;
				}
				// A projection change resets the captured map state and forces a rebuild.
				if(projID != map.projType)
				{	
					centerLat=map.CenterLat;
					centerLon=map.CenterLon;
					projID=map.projType;
					make_bl = map.zoomBL;
					needRedrawCloud=true;
					palFile=property.调色板;
				}


				// Projection type 1004 gets no image; the cached bitmap is dropped.
				if(map.projType==1004){
					if(cloudBitmap!=null)cloudBitmap.Dispose();
					cloudBitmap=null;
					return;
				}

				if(cloudBitmap==null){
					needRedrawCloud=true;
				}
				if(cloudBitmap==null && !needRedrawCloud){
					if(!GlobalRes.noMessageBox)MessageBox.Show("需要绘制的图形太大,内存不足,请缩小地图然后打开云图文件");
					return;
				}
				// Updated on every Draw, so the zoom-in test above compares against the previous
				// Draw, not the last rebuild.
				make_bl = map.zoomBL;



				if(needRedrawCloud){
					reDrawCloud(true);
				}
				// A rebuild can fail on memory and leave the bitmap null; nothing is drawn then.
				if(cloudBitmap==null)
					return;
				if(property.显示方法==1){

					try{
						// Pure black pixels become transparent; a failure here is reported as a
						// memory shortage.
						cloudBitmap.MakeTransparent(Color.FromArgb(0,0,0));
					}
					catch(Exception e){
						if(!GlobalRes.noMessageBox)MessageBox.Show("需要绘制的图形太大,内存不足,请缩小地图然后打开云图文件"+e.ToString());
						return;
					}
					minx = float.MaxValue;
					maxx = float.MinValue;
					miny = float.MaxValue;
					maxy = float.MinValue;

					// For 1005 and 1002 the bitmap is stretched between the projected corners
					// (slon,slat) and (elon,elat); other projections use the bounding box from
					// getPicScope.
					if(map.projType == 1005 || map.projType==1002){
						map.MemTY(slon,slat,ref xx1,ref yy1);
						minx=xx1;
						miny=yy1;
						map.MemTY(elon,elat,ref xx1,ref yy1);
						maxx=xx1;
						maxy=yy1;
						pDC.DrawImage(cloudBitmap,minx,miny,(int)(maxx-minx),(int)(maxy-miny));
					}
					else{
						getPicScope();
						if(map.projType==1001){
							// Palette entry 0 is also made transparent for 1001 and 1003, the same
							// entry reDrawCloud writes for values below 显示最小值.
							cloudBitmap.MakeTransparent(Color.FromArgb(color[0,2],color[0,1],color[0,0]));
	
							pDC.DrawImage(cloudBitmap,minx,miny,(int)(maxx-minx+1),(int)(maxy-miny+1));
						}
						else if(map.projType == 1003){
							cloudBitmap.MakeTransparent(Color.FromArgb(color[0,2],color[0,1],color[0,0]));
	
							pDC.DrawImage(cloudBitmap,minx,miny,(int)(maxx-minx+1),(int)(maxy-miny+1));
						}
						else{
							pDC.DrawImage(cloudBitmap,minx,miny,(int)(maxx-minx+4),(int)(maxy-miny+4));
						}
					}
				}
				else if(property.显示方法==0){
					// Mode 0: grid is refreshed, and the bounding box is recomputed before drawing
					// with a 4-pixel margin.
					grid=property.精度;	
					minx = float.MaxValue;
					maxx = float.MinValue;
					miny = float.MaxValue;
					maxy = float.MinValue;
					getPicScope();
					pDC.DrawImage(cloudBitmap,minx,miny,(int)(maxx-minx+4),(int)(maxy-miny+4));
				}
				else{
					// Polygons are fetched from the native call once and reused on later Draws.
					if(spLine==null)
					img2Isoline(cloudFilename);
					if(spLine!=null){
						int i=0;
						int j;
						float pnum;
						float xxx=0,yyy=0,xx0,yy0,colorIndex;
						PointF []mapPoint;
						// spLine record: count, x, y, palette index, then count coordinate pairs
						// converted with MemTY; each polygon is filled with its palette color.
						while(i<spLine.Length-1){
							pnum=spLine[i++];
							xx0=spLine[i++];
							yy0=spLine[i++];
							colorIndex=spLine[i++];
							if(pnum<0){
								break;
							}
							mapPoint=new PointF[(int)pnum];
							for(j=0;j<pnum;j++){
								xx0=spLine[i++];
								yy0=spLine[i++];
								map.MemTY(xx0,yy0,ref xxx,ref yyy);
								mapPoint[j].X=xxx;
								mapPoint[j].Y=yyy;
							}
							Brush bshTemp=new SolidBrush(Color.FromArgb(color[(int)colorIndex,2],color[(int)colorIndex,1],color[(int)colorIndex,0]));
							pDC.FillPolygon(bshTemp,mapPoint);		
							bshTemp.Dispose();
						}
					}
				}
			}
		}
		/// <summary>
		/// Finds the image's bounding box by projecting the grid edges: width points along slat and
		/// elat, and height points along slon and elon. For 1600x1200 that is 5600 MemTY calls.
		/// Callers must reset minx..maxy first, since the method only widens them.
		/// </summary>
		private void getPicScope(){
			float centerX=0,centerY=0;
			for(int i = 0;i<width;i++){
				map.MemTY(slon+i*lonInter,slat,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
				map.MemTY(slon+i*lonInter,elat,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
			}
			for(int j = 0;j<height;j++){
				map.MemTY(slon,slat+j*latInter,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
				map.MemTY(elon,slat+j*latInter,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
			}
		}								
		/// <summary>
		/// Same edge walk as getPicScope but through mp_forward; reDrawCloudBasic uses it.
		/// </summary>
		private void getPicScopeBasic(){
			float centerX=0,centerY=0;
			for(int i = 0;i<width;i++){
				map.mp_forward(slon+i*lonInter,slat,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
				map.mp_forward(slon+i*lonInter,elat,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
			}
			for(int j = 0;j<height;j++){
				map.mp_forward(slon,slat+j*latInter,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
				map.mp_forward(elon,slat+j*latInter,ref centerX, ref centerY);
				if(minx > centerX){
					minx=centerX;
				}
				if(miny > centerY){
					miny=centerY;
				}
				
				if(maxx<centerX){
					maxx=centerX;
				}
				if(maxy<centerY){
					maxy=centerY;
				}
			}
		}


		private unsafe void reDrawCloud(bool first){
			
			float lon=0,lat=0,screenX,screenY;
			int i,j;
			int index=0;
			// 透明度 becomes the alpha of every palette entry.
			int tran=property.透明度;
			// Branches below clamp map.zoomBL while building; this value restores it at the end of
			// the 1002 branch and the other branches.
			float blOld=map.zoomBL;
			Color [] colorArray =new Color[256];
			for(i=0;i<256;i++){
				colorArray[i]=Color.FromArgb(tran,color[i,2],color[i,1],color[i,0]);
			}
			// Mode 1 builds an 8-bit indexed bitmap whose palette is colorArray, so raw data bytes
			// are used directly as color indexes.
			if(property.显示方法==1){
				// Projection 1005 copies the grid unchanged, one row per Marshal.Copy, because
				// Stride can be larger than width.
				if(map.projType == 1005){
					if(cloudBitmap!=null){cloudBitmap.Dispose();cloudBitmap=null;}
					try{
						cloudBitmap=new Bitmap(width,height,PixelFormat.Format8bppIndexed);
					}
					catch(Exception){
						if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
						return;
					}
					ColorPalette cp=cloudBitmap.Palette;
					for(i=0;i<256;i++){
						cp.Entries[i]=colorArray[i];
					}
					cloudBitmap.Palette=cp;
					Rectangle PicRect=new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height);
					BitmapData picBmpData=cloudBitmap.LockBits(PicRect,ImageLockMode.ReadWrite,cloudBitmap.PixelFormat);
					picBmpData.PixelFormat=PixelFormat.Format8bppIndexed;
					IntPtr picScanAddress=picBmpData.Scan0;
					int length=width*height;
					for(j=0;j<height;j++){
						System.Runtime.InteropServices.Marshal.Copy(cloudData,149+j*width,new IntPtr(picScanAddress.ToInt64()+(long)j*picBmpData.Stride),width);
					}
					cloudBitmap.UnlockBits(picBmpData);
				}
				else if(map.projType == 1002){
					// Zoom above 20 is clamped to 4 while projecting corners; it is restored at
					// the end of this branch.
					if(map.zoomBL>20){
						map.zoomBL=4;
					}
					map.MemTY(slon,slat,ref xx1,ref yy1);
					minx=xx1;
					miny=yy1;
					map.MemTY(elon,elat,ref xx1,ref yy1);
					maxx=xx1;
					maxy=yy1;
					// Bitmap size from the projected corners plus one; minx 100.3 and maxx 500.9
					// give (int)401.6 = 401.
					int a1=(int)(maxx-minx+1);
					int a2=(int)(maxy-miny+1);
			
					// Only reached when first is false; then a bitmap wider than the source grid
					// is skipped.
					if(!first && a1>width){
						return;
					}
					if(cloudBitmap!=null){cloudBitmap.Dispose();cloudBitmap=null;}
					try{
						cloudBitmap=new Bitmap(a1,a2,PixelFormat.Format8bppIndexed);
					}
					catch(Exception){
						if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
						return;
					}
				
					ColorPalette cp=cloudBitmap.Palette;
					for(i=0;i<256;i++){
						cp.Entries[i]=colorArray[i];
					}
					cloudBitmap.Palette=cp;

					BitmapData picBmpData=cloudBitmap.LockBits(new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height),ImageLockMode.ReadWrite
						,PixelFormat.Format8bppIndexed);
					byte* pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
					int transTotal=a1;
					//扫扫描行扫平行行对逅比，微软并未完全按照计算值；比如80，这里的计算值为81，大部分情况下都正常扫描
					//为了安全和避免错误，强进为4的倍数
					if(a1/4.0d==a1/4){
						transTotal=a1;
					}
					else{
						transTotal=((a1/4)+1)*4;
					}
					// Each output row is mapped back to a latitude at the left edge; the source
					// row is (lat-slat)/latInter, and columns are resampled as i*width/a1, so with
					// a1=800 and width 1600 column 10 reads source column 20. Rows outside the
					// latitude range keep index 0.
					for(int n=(int)miny;n<maxy;n++){
						map.RevMemTY(minx,n,ref lon, ref lat);
						if(lat<slat&&lat>elat&& n-miny<a2 && n-miny>=0){
							j=(int)((lat-slat)/latInter);
							for(i=0;i<a1;i++){
								int i2=i*width/a1;
								index=149+j*width+i2;
					
								pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
								pixelsPtr+=((n-(int)miny)*transTotal+i);
								*pixelsPtr=cloudData[index];
							}	
						}
					}
					cloudBitmap.UnlockBits(picBmpData);
					map.zoomBL=blOld;
					return;
				}
				else{
					// Other projections: the box is computed with zoom clamped to 20, then 1001
					// and 1003 are rendered by sweeping angles around the projected pole.
					minx = float.MaxValue;
					maxx = float.MinValue;
					miny = float.MaxValue;
					maxy = float.MinValue;
				
					if(map.zoomBL>20){
						map.zoomBL=20;
					}
					getPicScope();
					if(map.projType==1001 || map.projType==1003){
						if(cloudBitmap!=null){cloudBitmap.Dispose();cloudBitmap=null;}
						try{
							cloudBitmap=new Bitmap((int)(maxx-minx+1),(int)(maxy-miny+1),PixelFormat.Format8bppIndexed);
						}
						catch(Exception){
							if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
							return;
						}
					
						ColorPalette cp=cloudBitmap.Palette;
						for(i=0;i<256;i++){
							cp.Entries[i]=colorArray[i];
						}
						cloudBitmap.Palette=cp;

						int a1=cloudBitmap.Width;

						int transTotal=a1;
					
						//扫扫描行扫平行行对逅比，微软并未完全按照计算值；比如80，这里的计算值为81，大部分情况下都正常扫描
						//为了安全和避免错误，强进为4的倍数
						if(a1/4.0d==a1/4){
							transTotal=a1;
						}
						else{
							transTotal=((a1/4)+1)*4;
						}

					
						// xx1,yy1 is the pole (homeLon, 90); the points at slon and elon on
						// homeLat give the start and end angles b and d.
						map.MemTY(map.homeLon,90,ref xx1,ref yy1);
						map.MemTY(slon,map.homeLat,ref xx2,ref yy2);
						map.MemTY(elon,map.homeLat,ref xx3,ref yy3);
					
						double b=Math.Atan2(yy2-yy1,xx2-xx1);
						double d=Math.Atan2(yy3-yy1,xx3-xx1);
					
						map.MemTY(map.homeLon,property.最大纬度,ref xx2,ref yy2);
						map.MemTY(map.homeLon,property.最小纬度,ref xx3,ref yy3);
					
						// ra is the pole's distance to the 最大纬度 point; it grows by one pixel per
						// scanned row.
						double ra=Math.Sqrt((xx2-xx1)*(xx2-xx1)+(yy2-yy1)*(yy2-yy1));
						// Adding 2π (6.2831853) moves negative Atan2 results into 0..2π so b-d
						// gives a positive span.
						if(b<0){
							b+=6.2831853;
						}
						if(d<0){
							d+=6.2831853;
						}
						double angleSpan=b-d;
					
						// Rows run from just below the 最大纬度 point to the 最小纬度 point on the home
						// meridian.
						int a2top=(int)yy2+1;

						int a2bottom=(int)(yy3);
					
						// xx1,yy1 now hold the offset from the pole to the bitmap origin, so
						// pole-relative points minus this offset are bitmap coordinates.
						xx1=minx-xx1;
						yy1=miny-yy1;
					
						Color clr=Color.FromArgb(0,0,0,0);
						int xxOld=int.MinValue;
						BitmapData picBmpData=cloudBitmap.LockBits(new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height),ImageLockMode.ReadWrite
							,cloudBitmap.PixelFormat);
					
						byte* pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
						int w=cloudBitmap.Width;
						int size=picBmpData.Stride*picBmpData.Height;
						for(screenY=a2top;screenY<a2bottom;screenY++){
						
							map.RevMemTY(xx2,screenY,ref lon, ref lat);
							// Steps are spaced about 0.8 pixel along the arc; ra=300 and span 1.2
							// give (int)(450.5)=450 steps.
							int num1=(int)(ra*angleSpan/0.8+0.5);
							ra++;
							double step=angleSpan/num1;
							// The source row comes from the latitude at (xx2, screenY) on the home
							// meridian.
							int lt=(int)((lat-slat)/latInter);
						
							for(double p=b;p>d;p-=step){
								yy5=(float)(ra*Math.Sin(p));
								xx5=(float)(ra*Math.Cos(p));
							
								xx5-=xx1;
								yy5-=yy1;
							
								int i2=(int)(width-(p-b)*width/angleSpan);
								index=149+lt*width+i2;
								int index2=(int)(yy5+0.5)*transTotal+(int)(xx5+0.5);
								int xx0=xxOld*transTotal+(int)(xx5+0.5);						
								// Writes only when the source offset is inside cloudData and the
								// target inside the locked buffer; values below 显示最小值 become index
								// 0.
								if(index<cloudData.Length && index2>=0 && index2<size){
									pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
									pixelsPtr+=index2;
									if(cloudData[index]<property.显示最小值){
										*pixelsPtr=0;
									}
									else{
										*pixelsPtr=cloudData[index];
									}
								}
								// Fills single-pixel holes when the rounded row moves by one
								// between samples: an empty neighbor takes the value from the
								// pixel next to it.
								try{
									if(xxOld==(int)(yy5+0.5)+1 && index2>=1 && index2<size){
										pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
										pixelsPtr+=index2-1;
										if(*pixelsPtr==0){
											byte *ptr=(byte *)picBmpData.Scan0.ToPointer();
											ptr+=index2;
											*pixelsPtr=*ptr;
										}
									}
									if(xxOld==(int)(yy5+0.5)-1 && xx0>=1 && xx0<size){
										pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
										pixelsPtr+=xx0;
										if(*pixelsPtr==0){
											byte *ptr=(byte *)picBmpData.Scan0.ToPointer();
											ptr+=xx0-1;
											*pixelsPtr=*ptr;
										}
									}
								}
								catch(Exception){
									MessageBox.Show("AAA");
								}
							
								// Keeps the rounded row of this sample for the next comparison.
								xxOld=(int)(yy5+0.5);
							}
						}
						cloudBitmap.UnlockBits(picBmpData);
					}
				}
				map.zoomBL=blOld;
				return;
			}

			// Mode 0 and polygon mode build a 32-bit bitmap sized from the current minx..maxy, as
			// left by the last getPicScope or corner computation.
			if(cloudBitmap!=null){cloudBitmap.Dispose();cloudBitmap=null;}
			try{
				cloudBitmap=new Bitmap((int)(maxx-minx+4),(int)(maxy-miny+4));
			}
			catch(Exception){
				if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
				return;
			}
			make_bl = map.zoomBL;
			
			i=0;
			j=0;
			int k,kk;
			int newX,newY;
			int newXX=0;
			int newYY=0;
			Color bColor;
			int stepY=1;
			float dis;
			int disNum;
			int longInter;
			int rowOffset,colOffset;
			int rgbTran,rgbG,rgbR;
			PointF bpoint=new PointF();
			PointF ipoint=new PointF();
			PointF[] aLine,bLine,cLine;	
			// Grid corners every grid cells, projected and shifted to bitmap coordinates by
			// projectPoint.
			PointF[,] lineSample=new PointF[height/grid+1,width/grid+1];
			dis=1.0f/scale;			
			
			for(i=0;i<=height/grid;i++){
				for(j=0;j<=width/grid;j++){
					bpoint.X=slon+j*lonInter*grid;
					bpoint.Y=slat+i*latInter*grid;
					projectPoint(bpoint,ref ipoint);
					lineSample[i,j]=ipoint;
				}
			}


			// Number of sub-rows in this strip: pixel length of the right column edge divided by
			// scale, plus one; a length of 12.7 at scale 1 gives 13.
			for(i=0;i<height/grid;i++){
				disNum=(int)(Math.Sqrt(((lineSample[i,width/grid].Y-lineSample[i+1,width/grid].Y)*(lineSample[i,width/grid].Y-lineSample[i+1,width/grid].Y)
					+(lineSample[i,width/grid].X-lineSample[i+1,width/grid].X)*(lineSample[i,width/grid].X-lineSample[i+1,width/grid].X)))/scale)+1;

				aLine =new PointF[disNum];				
				bLine =new PointF[disNum];			
				for(j=0;j<width/grid;j++){
					// Number of horizontal sub-steps along this cell's lower edge, scaled by
					// DENSITY.
					longInter=(int)(DENSITY*(Math.Sqrt(((lineSample[i+1,j].Y-lineSample[i+1,j+1].Y)*(lineSample[i+1,j].Y-lineSample[i+1,j+1].Y)
						+(lineSample[i+1,j].X-lineSample[i+1,j+1].X)*(lineSample[i+1,j].X-lineSample[i+1,j+1].X)))*dis))+1;
					cLine =new PointF[longInter+1];
					float dx1=(lineSample[i+1,j].X-lineSample[i,j].X)/disNum;
					float dy1=(lineSample[i+1,j].Y-lineSample[i,j].Y)/disNum;
					float dx2=(lineSample[i+1,j+1].X-lineSample[i,j+1].X)/disNum;
					float dy2=(lineSample[i+1,j+1].Y-lineSample[i,j+1].Y)/disNum;
					// aLine and bLine split the cell's left and right edges into disNum points;
					// after the first cell, the previous right edge becomes the new left edge.
					if(j==0){
						for(k=0;k<disNum;k++){
							aLine[k].X=lineSample[i,j].X + dx1*k;
							aLine[k].Y=lineSample[i,j].Y + dy1*k;
							bLine[k].X=lineSample[i,j+1].X + dx2*k ;
							bLine[k].Y=lineSample[i,j+1].Y + dy2*k;
						}
					}
					else{
						for(k=0;k<disNum;k++){
							aLine[k].X=bLine[k].X;
							aLine[k].Y=bLine[k].Y;
							bLine[k].X=lineSample[i,j+1].X + dx2*k ;
							bLine[k].Y=lineSample[i,j+1].Y + dy2*k;
						}
					}
					for(k=0;k<disNum;k++){
						// Maps sub-row k to a source row inside the cell; grid 4, disNum 13, k 6
						// gives (int)(24/13+0.5) = 2.
						rowOffset = (int)(((float)(k*grid)/disNum)+0.5);
						float dx3=(bLine[k].X-aLine[k].X)/longInter;
						float dy3=(bLine[k].Y-aLine[k].Y)/longInter;
						for(kk=0;kk<longInter;kk++){
							if(kk==0){
								newX= (int)(0.5+(aLine[k].X+dx3 * kk)*dis);
								newY=stepY*(int)(0.5+(aLine[k].Y+dy3 * kk)*dis);
								newXX=(int)(0.5+(aLine[k].X+dx3 * (kk+1))*dis);
								newYY=stepY*(int)(0.5+(aLine[k].Y+dy3 * (kk+1))*dis);
							}
							else{
								newX=newXX;
								newY=newYY;
								newXX=(int)(0.5+(aLine[k].X+dx3  * (kk+1))*dis);
								newYY=stepY*(int)(0.5+(aLine[k].Y+dy3 * (kk+1))*dis);
							}
							// Same mapping for the column; with kk running below longInter it
							// stays within 0..grid.
							colOffset=(int)(((float)(kk*grid)/longInter)+0.5);
							int cindex=cloudData[149+(i*grid+rowOffset)*width+(j*grid+colOffset)];
						
							rgbTran=color[cindex,0];
							rgbG=color[cindex,1];
							rgbR=color[cindex,2];
					
							// Opaque color: red from column 2, green from column 1, and rgbTran
							// holds the blue value from column 0.
							bColor=Color.FromArgb(rgbR,rgbG,rgbTran);
							// When the step moves both x and y, a second pixel at (newX,newYY)
							// closes diagonal gaps, unless the previous sub-row in cLine already
							// covers that spot.
							if((newXX-newX>=1 || newXX-newX<=-1) && (newYY-newY>=1 || newYY-newY<=-1)){
								if(k!=0 && ((cLine[kk].X==newX && cLine[kk].Y==newYY) || (cLine[kk+1].X==newX && cLine[kk+1].Y==newYY))){
									cloudBitmap.SetPixel(newX,newY,bColor);
								}
								else{
									cloudBitmap.SetPixel(newX,newYY,bColor);
									cloudBitmap.SetPixel(newX,newY,bColor);
								}
							}
							else{
								cloudBitmap.SetPixel(newX,newY,bColor);
							}
							cLine[kk].X=newX;
							cLine[kk].Y=newY;
						}
					}
				}
			}
			// Restores the zoom that was clamped during the bounding-box scan.
			map.zoomBL=blOld;
		}
		/// <summary>
		/// A 32-bit variant of reDrawCloud using mp_forward and mp_inverse; pixels are written as
		/// packed ARGB ints, with 透明度 as alpha.
		/// </summary>
		private unsafe void reDrawCloudBasic(bool first){
			
			float lon=0,lat=0,screenX,screenY;
			int i,j;
			int index=0;
			int tran=property.透明度;
			float blOld=map.zoomBL;
			if(map.projType == 1005){
				Color [] colorArray =new Color[256];
				for(i=0;i<256;i++){
					colorArray[i]=Color.FromArgb(tran,color[i,2],color[i,1],color[i,0]);
				}
				try{
					cloudBitmap=new Bitmap(width,height,PixelFormat.Format8bppIndexed);
				}
				catch(Exception){
					if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
					return;
				}
				ColorPalette cp=cloudBitmap.Palette;
				for(i=0;i<256;i++){
					cp.Entries[i]=colorArray[i];
				}
				cloudBitmap.Palette=cp;
				Rectangle PicRect=new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height);
				BitmapData picBmpData=cloudBitmap.LockBits(PicRect,ImageLockMode.ReadWrite,cloudBitmap.PixelFormat);
				picBmpData.PixelFormat=PixelFormat.Format8bppIndexed;
				IntPtr picScanAddress=picBmpData.Scan0;
				int length=width*height;
				// One contiguous copy of width*height bytes starting at offset 149.
				System.Runtime.InteropServices.Marshal.Copy(cloudData,149,picScanAddress,length);
				cloudBitmap.UnlockBits(picBmpData);
				return;
			}
			if(map.projType == 1002){
				map.MemTY(slon,slat,ref xx1,ref yy1);
				minx=xx1;
				miny=yy1;
				map.MemTY(elon,elat,ref xx1,ref yy1);
				maxx=xx1;
				maxy=yy1;
				int a1=(int)(maxx-minx+1);
				int a2=(int)(maxy-miny+1);
			
				if(!first && a1>width){
					return;
				}
				// Zoom above 20 is set to 6 while building; it is restored before returning.
				if(map.zoomBL>20){
					map.zoomBL=6;
				}
				try{
					cloudBitmap=new Bitmap(a1,a2);
				}
				catch(Exception){
					if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
					return;
				}
				
				BitmapData picBmpData=cloudBitmap.LockBits(new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height),ImageLockMode.ReadWrite
					,PixelFormat.Format32bppArgb);
				byte* pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
				for(int n=(int)miny;n<maxy;n++){
					map.RevMemTY(minx,n,ref lon, ref lat);
					if(lat<slat&&lat>elat&& n-miny<a2 && n-miny>=0){
						j=(int)((lat-slat)/latInter);
						for(i=0;i<a1;i++){
							int i2=i*width/a1;
							index=149+j*width+i2;
					
							// Pixels are packed as blue | green<<8 | red<<16 | alpha<<24, the
							// in-memory order of Format32bppArgb; the row length is Width ints.
							int* pixelsPtri=(int *)pixelsPtr;
							pixelsPtri+=(n-(int)miny)*cloudBitmap.Width+i;
							*pixelsPtri=color[cloudData[index],0]|
								(color[cloudData[index],1]<<8)|
								(color[cloudData[index],2]<<16)|
								(tran<<24);


						}	
					}
				}
				cloudBitmap.UnlockBits(picBmpData);
				map.zoomBL=blOld;
				return;
			}
			else{
				minx = float.MaxValue;
				maxx = float.MinValue;
				miny = float.MaxValue;
				maxy = float.MinValue;
				
				if(map.zoomBL>20){
					map.zoomBL=20;
				}
				getPicScopeBasic();
				if(map.projType==1001 || map.projType==1003){
					try{
						cloudBitmap=new Bitmap((int)(maxx-minx+1),(int)(maxy-miny+1));
					}
					catch(Exception){
						if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
						return;
					}
					
					map.mp_forward(map.homeLon,90,ref xx1,ref yy1);		
					map.mp_forward(slon,map.homeLat,ref xx2,ref yy2);
					map.mp_forward(elon,map.homeLat,ref xx3,ref yy3);
					double b=Math.Atan2(yy2-yy1,xx2-xx1);
					double d=Math.Atan2(yy3-yy1,xx3-xx1);

					map.mp_forward(map.homeLon,property.最大纬度,ref xx2,ref yy2);
					map.mp_forward(map.homeLon,property.最小纬度,ref xx3,ref yy3);

					double ra=Math.Sqrt((xx2-xx1)*(xx2-xx1)+(yy2-yy1)*(yy2-yy1));
					if(b<0){
						b+=6.2831853;
					}
					if(d<0){
						d+=6.2831853;
					}
					double angleSpan=b-d;
					
					int a2top=(int)yy2+1;

					int a2bottom=(int)(yy3);
					
					xx1=minx-xx1;
					yy1=miny-yy1;
					
					Color clr=Color.FromArgb(0,0,0,0);
					int xxOld=int.MinValue;
					BitmapData picBmpData=cloudBitmap.LockBits(new Rectangle(0,0,cloudBitmap.Width,cloudBitmap.Height),ImageLockMode.ReadWrite
						,PixelFormat.Format32bppArgb);
					
					byte* pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
					int transTotal=cloudBitmap.Width;
					
					// Rows are clamped to 0..MaxImgY before scanning.
					if(a2top<0){
						a2top=0;
					}
					if(a2bottom>map.MaxImgY){
						a2bottom=map.MaxImgY;
					}
					for(screenY=a2top;screenY<a2bottom;screenY++){
						
						map.mp_inverse(xx2,screenY,ref lon, ref lat);
						int num1=(int)(ra*angleSpan/0.8+0.5);
						ra++;
						double step=angleSpan/num1;
						int lt=(int)((lat-slat)/latInter);
						
						for(double p=b;p>d;p-=step){
							yy5=(float)(ra*Math.Sin(p));
							xx5=(float)(ra*Math.Cos(p));
							
							xx5-=xx1;
							yy5-=yy1;
							
							int i2=(int)(width-(p-b)*width/angleSpan);
							index=149+lt*width+i2;
							int index2=(int)(yy5+0.5)*transTotal+(int)(xx5+0.5);
							int xx0=xxOld*transTotal+(int)(xx5+0.5);						
							if(index<cloudData.Length){
								int* pixelsPtri2=(int *)pixelsPtr;
								pixelsPtri2+=index2;
								if(cloudData[index]<property.显示最小值){
									*pixelsPtri2=0;
								}
								else{
									*pixelsPtri2=color[cloudData[index],0]|
										(color[cloudData[index],1]<<8)|
										(color[cloudData[index],2]<<16)|
										(tran<<24);
								}
							}
							try{
								if(xxOld==(int)(yy5+0.5)+1){
									int* pixelsPtri3=(int *)pixelsPtr;
									pixelsPtri3+=index2-1;
									if(*pixelsPtri3==0){
										int* ptr=(int*)pixelsPtr;
										ptr+=index2;
										*pixelsPtri3=*ptr;
									}
								}
								if(xxOld==(int)(yy5+0.5)-1){
									pixelsPtr=(byte *)picBmpData.Scan0.ToPointer();
									int* pixelsPtri4=(int *)pixelsPtr;
									pixelsPtri4+=xx0;					
									if(*pixelsPtri4==0){
										int* ptr=(int*)pixelsPtr;
										ptr+=xx0-1;
										*pixelsPtri4=*ptr;
									}
								}
							}
							catch(Exception){
								MessageBox.Show("AAA");
							}
							
							xxOld=(int)(yy5+0.5);
						}
					}
					cloudBitmap.UnlockBits(picBmpData);
				}
			}
			map.zoomBL=blOld;
			return;
		}
		public override System.DateTime NextDateTime()
		{
			throw new System.Exception("The method or operation is not implemented.");
		}
		public override System.DateTime PreviousDateTime()
		{
			throw new System.Exception("The method or operation is not implemented.");
		}

		/// <param name="filename"></param>
		/// <returns></returns>
		public override string ReadXmlFile(string filename)
		{
			//不写或者抛出异常表示不作处理
			throw new System.Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// 装载并处理数据的函数
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public override string ReadFile(string filename){
			// Returns "Failed" for a missing file; the two header checks below return "Falied".
			if(!File.Exists(filename)){
				return("Failed");
			}
			cloudFilename=filename;
			
			StreamReader sr;
			System.IO.FileStream files;
			int filelen;
			// Only the first line is read as text; ToStringArray puts the token count in [0] and
			// tokens from [1].
			sr=new StreamReader(filename,Encoding.Default);
			string sLine=sr.ReadLine();
			sr.Close();
			string[] sArray=ToStringArray(sLine);
			// At least 18 tokens are needed, and token 2 must be "13".
			if(Convert.ToInt32(sArray[0])<18){
				return "Falied";
			}
			if(sArray[2]!="13"){
				return "Falied";
			}

			file_description=sArray[3];
			slon=Convert.ToSingle(sArray[13]);
			elon=Convert.ToSingle(sArray[15]);
			slat=Convert.ToSingle(sArray[14]);
			elat=Convert.ToSingle(sArray[16]);
			lonInter=Convert.ToSingle(sArray[17]);
			latInter=Convert.ToSingle(sArray[18]);

			iy        = Convert.ToInt32(sArray[4]);
			im        = Convert.ToInt32(sArray[5]);
			id        = Convert.ToInt32(sArray[6]);
			ih        = Convert.ToInt32(sArray[7]);
			iminute   = Convert.ToInt32(sArray[8]);	
			productID = Convert.ToInt32(sArray[9]);
			colorPalID=Convert.ToInt32(sArray[10]);

			// 最大纬度 gets slat and 最小纬度 gets elat; the polar rendering reads them back.
			property.最大经度=elon;
			property.最小经度=slon;
			property.最大纬度=slat;
			property.最小纬度=elat;
			oldDisMinValue=this.property.显示最小值;
			oldTranspert=property.透明度;
			slonOld=slon;
			elonOld=elon;
			elatOld=elat;
			slatOld=slat;
			// Prefix by product: 1→I-, 2→V-, 3→W-, 5→R-, anything else I-; then a two-digit
			// palette id and ".pal", so product 2 with id 5 gives "V-05.pal".
			palFile="I-";
			if(productID==1){
				palFile="I-";
			}
			else if(productID==2){
				palFile="V-";
			}
			else if(productID==3){
				palFile="W-";
			}
			else if(productID==5){
				palFile="R-";
			}	
			else{
				palFile="I-";		
			}

			string buf =colorPalID.ToString("d");
			buf=buf.PadLeft(2,'0');
			palFile+=buf+".pal";

			property.调色板 =palFile;
			property.产品编号=productID;
			readPal(property.palPath+palFile);
			setColorBar();
			// Grid size must be set before reDrawCloud, which reads width and height.
			height=Convert.ToInt32(sArray[12]);
			width=Convert.ToInt32(sArray[11]);
			// The whole file, header included, is read into memory, which is why pixel offsets
			// start past the header at 149.
			files=new System.IO.FileStream(filename,System.IO.FileMode.Open,System.IO.FileAccess.Read);
			filelen = (int)files.Length;
			cloudData = new byte[filelen];
			files.Read(cloudData,0,filelen); 
			files.Close();	
			// Captures map state so the next Draw does not treat itself as the first one.
			centerLat=map.CenterLat;
			centerLon=map.CenterLon;
			projID=map.projType;
			make_bl = map.zoomBL;
			reDrawCloud(true);
			// cb_filename is set after the bitmap build; the timer and monitoring read it later.
			cb_filename = filename;
			cb_fileType= 13;

			if(this.property.显示方法==2){
				img2Isoline(filename);
			}

			monitorValue=property.监视数值;
			// The monitor outline is computed when the product matches 监视产品 or the product id is
			// negative.
			if(productID==property.监视产品 || productID<0){
				if(property.监视显示){
					haveAnalysisMonitor=true;
					img2Isoline1(filename);
				}
			}

			// The legend is attached to the view, sized to its width and 40 pixels high, redrawn
			// and docked at the bottom.
			cB.Parent=map.ViewWidget;
			cB.Width=map.ViewWidget.Width;
			cB.Height=40;
			setColorBar();
			cB.Visible=true;
			

			cB.Location=new Point(0,(int)GlobalRes.currentHeight);
			cB.Invalidate();
			cB.BringToFront();
			cB.Dock=DockStyle.Bottom;
			return "sucess";
		}
		/// <summary>
		/// Runs the native analysis for the monitor value and copies the result into mspLine; on a
		/// null result the old mspLine is kept.
		/// </summary>
		private unsafe void img2Isoline1(string filename)
		{
			float* temp;
			if(File.Exists(filename)){
				temp =readByteShadData(filename,-1,1,this.property.监视数值);
			}
			else{
				return;
			}
			if((IntPtr)temp!=IntPtr.Zero){
				// Length is element 0 minus 9 minus isiz*jsiz, copied from element 2; with element
				// 0 at 109 and isiz*jsiz at 0, 100 floats are copied.
				mspLine=new float[(int)(*temp)-9-isiz*jsiz];
				for(int i=0;i<*temp-9-isiz*jsiz;i++){
					mspLine[i]=*(temp+2+i);
				}

			}
			// Logs the finish time and point count, 0 when the native call returned null.
			if(GlobalRes.micapsLog!=null){
				GlobalRes.micapsLog.WriteLine("分析完成"+DateTime.Now.ToLongTimeString());
				GlobalRes.micapsLog.WriteLine("返回点总数"+((IntPtr)temp==IntPtr.Zero?0:mspLine.Length));
			}
		}
		/// <summary>
		/// Same native call with fixed arguments (-1,-1,0) for display mode 2; the result goes to
		/// spLine.
		/// </summary>
		private unsafe void img2Isoline(string filename)
		{
			float* temp;
			if(File.Exists(filename)){
				temp =readByteShadData(filename,-1,-1,0f);
			}
			else{
				return;
			}
			if((IntPtr)temp!=IntPtr.Zero){
				spLine=new float[(int)(*temp)-9-isiz*jsiz];
				for(int i=0;i<*temp-9-isiz*jsiz;i++){
					spLine[i]=*(temp+2+i);
				}

			}
		}
		/// <summary>
		/// 将字符串转为字符串数组
		/// </summary>
		/// <param name="line">原始</param>
		/// <returns></returns>
		public static string[] ToStringArray(string line){
			// Fixed 100 slots: [0] holds the token count as text and tokens start at [1]; null or
			// empty input gives "0".
			string[] sArray=new string[100];
			string[] sArray2=new string[100];
			if(line==null){
				sArray[0]="0";
				return sArray;
			}
			if(line.Length==0){
				sArray[0]="0";
				return sArray;
			}
			
			int k=0;
			int m,end;
			char[] cArray={' '};
			sArray2=line.Split(cArray);
			k=0;
			m=0;
			end=sArray2.Length;
			// Only the first 50 split pieces are examined, and empty pieces from repeated spaces
			// count toward that limit; "a  b" splits into "a","","b" and gives count 2.
			if(sArray2.Length>50)end=50;
			while(m<end){
				if(sArray2[m].Trim()!=""){
					k=k+1;
					sArray[k]=sArray2[m].Trim();
				}
				m=m+1;
			}				
			sArray[0]=Convert.ToString(k);
			return sArray;
		}
		private void projectFile()
		{
			// Reads ChosenFile into tt and rasterizes it into cloudBitmap with the same strip and
			// cell walk as the per-pixel path of reDrawCloud, with the y factor transTotal at 1.
			System.IO.FileStream files=new System.IO.FileStream(ChosenFile,System.IO.FileMode.Open,System.IO.FileAccess.Read);
			int size=(int)files.Length;
			byte[] tt=new byte[size];
			files.Read(tt,0,size);


			try{
				// A 1600x1200 bitmap is allocated only to test memory; on failure the method
				// returns.
				Bitmap testBitmap=new Bitmap(1600,1200);
			}
			catch(Exception){
				if(!GlobalRes.noMessageBox)MessageBox.Show("内存不足,无法重新制作云图");
				return;
			}
			
			int rgb_tran,rgb_g,rgb_r;
			Color bColor;
			int i,j,k,kk;
			int transTotal=1;
			int newX,newY;
			int newXX=0;
			int newYY=0;
			int longInter;
			int rowOffset,colOffset;
			PointF bpoint=new PointF();
			PointF ipoint=new PointF();
			PointF[] aLine,bLine,cLine;	
			PointF[,] lineSample=new PointF[height/grid+1,width/grid+1];
			float dis;
			int disNum;
			dis=1.0f/scale;
			
			for(i=0;i<=height/grid;i++){
				for(j=0;j<=width/grid;j++){
					bpoint.X=slon+j*lonInter*grid;
					bpoint.Y=slat+i*latInter*grid;
					projectPoint(bpoint,ref ipoint);
					lineSample[i,j]=ipoint;
				}
			}
			
			
			for(i=0;i<height/grid;i++){
				disNum=(int)(Math.Sqrt(((lineSample[i,width/grid].Y-lineSample[i+1,width/grid].Y)*(lineSample[i,width/grid].Y-lineSample[i+1,width/grid].Y)+(lineSample[i,width/grid].X-lineSample[i+1,width/grid].X)*(lineSample[i,width/grid].X-lineSample[i+1,width/grid].X)))/scale)+1;
				aLine =new PointF[disNum];				
				bLine =new PointF[disNum];			
				
				for(j=0;j<width/grid;j++){
					longInter=(int)(DENSITY*(Math.Sqrt(((lineSample[i+1,j].Y-lineSample[i+1,j+1].Y)*(lineSample[i+1,j].Y-lineSample[i+1,j+1].Y)+(lineSample[i+1,j].X-lineSample[i+1,j+1].X)*(lineSample[i+1,j].X-lineSample[i+1,j+1].X)))*dis))+1;
					cLine =new PointF[longInter];
					float dx1=(lineSample[i+1,j].X-lineSample[i,j].X)/disNum;
					float dy1=(lineSample[i+1,j].Y-lineSample[i,j].Y)/disNum;
					float dx2=(lineSample[i+1,j+1].X-lineSample[i,j+1].X)/disNum;
					float dy2=(lineSample[i+1,j+1].Y-lineSample[i,j+1].Y)/disNum;
					if(j==0){
						for(k=0;k<disNum;k++){
							aLine[k].X=lineSample[i,j].X + dx1*k;
							aLine[k].Y=lineSample[i,j].Y + dy1*k;
							bLine[k].X=lineSample[i,j+1].X +  dx2*k;
							bLine[k].Y=lineSample[i,j+1].Y + dy2*k;
						}
					}
					else{
						for(k=0;k<disNum;k++){
							aLine[k].X=bLine[k].X;
							aLine[k].Y=bLine[k].Y;
							bLine[k].X=lineSample[i,j+1].X + dx2*k;
							bLine[k].Y=lineSample[i,j+1].Y + dy2*k;
						}
					}
					for(k=0;k<disNum;k++){
						rowOffset = (int)(((float)(k*grid)/disNum)+0.5);
						float dx3=(bLine[k].X-aLine[k].X)/longInter;
						float dy3=(bLine[k].Y-aLine[k].Y)/longInter;
						for(kk=0;kk<longInter;kk++){
							if(kk==0){
								newX= (int)(0.5+(aLine[k].X+dx3*kk)*dis);
								newY=transTotal*(int)(0.5+(aLine[k].Y+dy3*kk)*dis);
								newXX=(int)(0.5+(aLine[k].X+dx3*(kk+1))*dis);
								newYY=transTotal*(int)(0.5+(aLine[k].Y+dy3*(kk+1))*dis);
							}
							else{
								newX=newXX;
								newY=newYY;
								newXX=(int)(0.5+(aLine[k].X+dx3*(kk+1))*dis);
								newYY=transTotal*(int)(0.5+(aLine[k].Y+dy3*(kk+1))*dis);
							}
							colOffset=(int)(((float)(kk*grid)/longInter)+0.5);
							int cindex=tt[149+(i*grid+rowOffset)*width+(j*grid+colOffset)];
							rgb_tran=color[cindex,0];
							rgb_g=color[cindex,1];
							rgb_r=color[cindex,2];
							
							bColor=Color.FromArgb(rgb_r,rgb_g,rgb_tran);

							if((newXX-newX>=1 || newXX-newX<=-1) && (newYY-newY>=1 || newYY-newY<=-1)){
								if(k!=0 && ((cLine[kk].X==newX && cLine[kk].Y==newYY) || (cLine[kk+1].X==newX && cLine[kk+1].Y==newYY))){
									cloudBitmap.SetPixel(newX,newY,bColor);
									System.Console.WriteLine("111111");
								}
								else{
									cloudBitmap.SetPixel(newX,newYY,bColor);
									cloudBitmap.SetPixel(newX,newY,bColor);
									System.Console.WriteLine("222222");
								}
							}
							else{
								cloudBitmap.SetPixel(newX,newY,bColor);
							}
							cLine[kk].X=newX;
							cLine[kk].Y=newY;
						}
					}
				}
			}
			return;
		}
		/// <summary>
		/// Projects a lon/lat point with MemTY and shifts it by minx,miny, so the bounding box must
		/// already be set.
		/// </summary>
		private void projectPoint(PointF pt,ref PointF pj){
			float lon=0,lat=0;
			map.MemTY(pt.X,pt.Y,ref lon,ref lat);
			pj.X=lon-minx;
			pj.Y=lat-miny;
		}
		/// <summary>
		/// 对象装载数据的函数，不用文件名，用数据库名
		/// </summary>
		/// <param name="obj">对象属性数据</param>
		/// <returns></returns>
		public override string ReadDB(Object obj){
			return "not implemented";
		}		
		/// <summary>
		/// 根据文件名获取该对象的初始化对象
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public override System.DateTime getDateTimeFromFilename(string filename,out DateTime basetime,out int fcstminutes){
			//文件名格式
			System.DateTime returnValue = new DateTime(1,1,1,0,0,0);
			// Only the part after the last backslash is parsed.
			string fName = filename.Substring(filename.LastIndexOf('\\')+1,filename.Length-filename.LastIndexOf('\\')-1);

			int intYear;	//年
			int intMonth;	//月
			int intDay;	//日
			int intHour;	//小时
			int intMinute;	//分钟
			int intRefHour;	//产品时次(hour)
			basetime=DateTime.MinValue;
			fcstminutes=-1;
			// 12-character names: two-digit year plus 2000, month, day and hour, one skipped
			// character, then a 3-digit hour offset; an offset of 024 gives fcstminutes 1440 and a
			// valid time 24 h after basetime.
			if(fName.Length==12){
				try{
					intYear = Convert.ToInt32(fName.Substring(0,2))+2000;
					intMonth = Convert.ToInt32(fName.Substring(2,2));
					intDay = Convert.ToInt32(fName.Substring(4,2));
					intHour=Convert.ToInt32(fName.Substring(6,2));
					intRefHour=Convert.ToInt32(fName.Substring(9,3));
					fcstminutes=intRefHour*60;
					returnValue =new DateTime(intYear,intMonth,intDay,intHour,0 ,0);
					basetime=returnValue;
					returnValue=returnValue.AddHours(intRefHour);
				}
				catch(Exception){}
			}
			// 16-character names: four-digit year, month, day, hour, minute, one skipped
			// character, then a 3-digit hour offset at 13.
			if(fName.Length==16){
				try{
					intYear = Convert.ToInt32(fName.Substring(0,4));
					intMonth = Convert.ToInt32(fName.Substring(4,2));
					intDay = Convert.ToInt32(fName.Substring(6,2));
					intHour=Convert.ToInt32(fName.Substring(8,2));
					intMinute=Convert.ToInt32(fName.Substring(10,2));
					intRefHour=Convert.ToInt32(fName.Substring(13,3));
					returnValue =new DateTime(intYear,intMonth,intDay,intHour,intMinute ,0);
					basetime=returnValue;
					fcstminutes=intRefHour*60;
					returnValue=returnValue.AddHours(intRefHour);
				}
				catch(Exception){}
			}

			return returnValue;
		}

		public override string getFilenameByTimeInterval(string fullPathFile,int prevOrNext,
			DateTime specialTime,out double realInterval){
			string newPath;
			DateTime zeroTime = new DateTime(1,1,1,0,0,0);
			DateTime fileTime;
			int nn=0;
			double sumMinutes=TimeSpan.MaxValue.TotalMinutes;
			realInterval=int.MaxValue;
			// Passing the last file in the cached listing forces the listing to be rebuilt.
			if(lastFile==fullPathFile){
				directoryList=null;
			}
			// Rebuild: all files in the directory are sorted, times are parsed from the names,
			// haveFcst is set if any offset is positive, and currentIndex points at the given
			// file.
			if(directoryList==null){
				fileIntervalMinutes=-2;
				DateTime tempdt;
				int tempmin;
				TimeSpan ts;
				
				int minutesOld=0,minutesNow=0;
				newPath = fullPathFile.Substring(0,fullPathFile.LastIndexOf('\\'));
				
				string []fileList=Directory.GetFiles(newPath,"*.*");
				Array.Sort(fileList);
				firstFile=fileList[0];
				lastFile=fileList[fileList.Length-1];
				directoryList =new dirFileList[fileList.Length];
				for(int i=0;i<fileList.Length;i++){
					directoryList[i]=new dirFileList();
					directoryList[i].filename=fileList[i];
					directoryList[i].validtime=getDateTimeFromFilename(fileList[i],out tempdt,out tempmin);
					directoryList[i].basetime=tempdt;
					directoryList[i].fcstminutes=tempmin;
					if(tempmin>0){
						haveFcst=true;
					}
					if(fullPathFile==fileList[i])
					{
						currentIndex=i;
					}
					if(i>0){
						ts=directoryList[i].basetime-directoryList[i-1].basetime;
						minutesNow=(int)ts.TotalMinutes;
						// fileIntervalMinutes becomes the common basetime gap, or -1 when gaps
						// differ; gaps of 60,60,60 give 60, and 60 then 30 gives -1.
						if(i>1 && minutesNow!=minutesOld){
							fileIntervalMinutes=-1;
						}
						minutesOld=minutesNow;
					}
				}
				if(fileIntervalMinutes !=-1){
					fileIntervalMinutes=minutesNow;
				}	
				// A zero gap also counts as no regular interval.
				if(fileIntervalMinutes==0){
					fileIntervalMinutes=-1;
				}
			}

			// Without a regular interval, or when GlobalRes.animateMethod is 1, the index moves
			// one step, clamped at both ends.
			if(fileIntervalMinutes<0 || GlobalRes.animateMethod==1){// 如果不采样，只等步长
				if (prevOrNext>0){
					if(currentIndex<directoryList.Length-1){
						currentIndex ++;
					}
					return directoryList[currentIndex].filename;
				}
				else{
					if(currentIndex>0){
						currentIndex--;
					}
					return directoryList[currentIndex].filename;
				}
			}
			for(int i=0;i<directoryList.Length;i++){
				fileTime= directoryList[i].basetime;
				// A file whose name gave no time falls back to one-step movement, with
				// realInterval set to the best distance found so far.
				if(fileTime==zeroTime){//这里前提是文件时间是升序排列的
					realInterval=sumMinutes;
					if (prevOrNext>0){
						if(currentIndex<directoryList.Length-1){
							currentIndex ++;
						}
						return directoryList[currentIndex].filename;
					}
					currentIndex--;
					if(currentIndex<0){
						currentIndex=0;
					}
					return directoryList[currentIndex].filename;
				}
				// With forecast files the valid time is compared, otherwise the base time; the
				// nearest file wins, and ties keep the earlier index.
				if(haveFcst){//有预报时用序号判断
					fileTime=directoryList[i].validtime;
					TimeSpan tsp=(fileTime-specialTime);
					double dd;
					dd=tsp.TotalMinutes;
					if(dd<0){
						dd=-dd;
					}
					if(sumMinutes > dd){					
						sumMinutes=dd;
						nn=i;
					}
				}
				else{//无预报时根据时间
					TimeSpan tsp=(fileTime-specialTime);
					double dd;
					dd=tsp.TotalMinutes;
					if(dd<0){
						dd=-dd;
					}
					if(sumMinutes > dd){					
						sumMinutes=dd;
						nn=i;
					}
				}
			}
			// realInterval is the distance in minutes between the chosen file and specialTime.
			realInterval=sumMinutes;
			currentIndex=nn;
			return directoryList[nn].filename;
		}

		/// <summary>
		/// 处理鼠标移动
		/// </summary>
		/// <param name="mouseId"></param>
		/// <param name="statusId"></param>
		/// <param name="KEYStatus"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public override void ProcessMouseMove(int mouseId, int statusId, int KEYStatus,int x,int y){
			float lon=0,lat=0;
			// Converts the screen position to lon/lat and shows both in the status-bar text.
			map.RevScrTY(x,y,ref lon,ref lat);
			GlobalRes.userMessage4StatusBar="云图－鼠标位置"+x
				+" "+y
				+" "+lon+" "+lat;

		}
	}
}
