/*
 * Maintains a small file system on a 512 KiB SPI data flash through Obvevik.SpiWR. Each entry is a
 * 4-byte header (an id byte, then a 24-bit length stored least significant byte first) followed by
 * its data, and the next entry starts at header plus length rounded up to 4 KiB. SearchFs and the
 * Read FileSystem button walk this chain until an id of 0xff marks free space, and an id of 0
 * marks an entry given up by SetFsInvalid. Each write handler opens the board, unprotects the
 * chip, finds the entry with its id or else the first free one, and invalidates an existing copy
 * before moving to free space. It then builds its data from a chosen file and writes a header and
 * the data page by page, with ProtectAll and Close in finally. Every flash command shares the
 * WBuf/RBuf pair, so a read's result must be used before the next call overwrites RBuf.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace OBVEVIK
{
	public class DataFlashForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Flash capacity in bytes (512 KiB, or 128 blocks of 4 KiB); every entry walk and every
		/// free-space check is bounded by it.
		/// </summary>
		private const int DataFlashSize = 524288;

		MainForm mainf;
		private System.Windows.Forms.Button button_fsread;
		private System.Windows.Forms.RichTextBox richTextBox1;
		private System.Windows.Forms.Button button_read256bytes;
		private System.Windows.Forms.TextBox textBox_readadrs;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button button_writeconfig;
		private System.Windows.Forms.Button button_writeradiomem;
		private System.Windows.Forms.Button button_chiperase;
		private System.Windows.Forms.Button button_writefir;
		private System.Windows.Forms.Button button_writeiir;
		private System.Windows.Forms.Button button_writetuning;
		private System.Windows.Forms.Button button_readradiomem;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Command buffer: the opcode at 0, three big-endian address bytes at 1 to 3, and up to 256
		/// bytes of page data from 4, hence 260 bytes.
		/// </summary>
		private byte[] WBuf = new byte[260];
		/// <summary>
		/// Receives the bytes read by SpiWR. ReadStatus, IsEmpty, ReadArray and SearchFs all
		/// overwrite whatever an earlier read left here, and a single read must not ask for more
		/// than 4096 bytes.
		/// </summary>
		private byte[] RBuf = new byte[4096];

		private static int wn = 0;

		/// <summary>
		/// wn is static, so it counts the forms created across all instances, not just this one.
		/// </summary>
		public DataFlashForm(MainForm mf) // コンストラクタ
		{
			mainf = mf;
			wn ++;
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}
		/// <summary>
		/// Lists the entries from address 0, each with its id label, 5-digit hex address and first
		/// 16 bytes. It follows the same chain rule as SearchFs but does not stop at any particular
		/// id.
		/// </summary>
		private void button_fsread_Click(object sender, System.EventArgs e)
		{
			if(Obvevik.Open())
			{
				richTextBox1.AppendText("\n\nFile System");
				int adrs = 0;
				int f_length = 0;
				while(adrs < DataFlashSize)
				{
					SetOpAdrs(WBuf, 3, adrs);
					// Opcode 3 plus a 3-byte address is the read command used throughout; this
					// call asks for 256 bytes, of which the first 16 are printed.
					Obvevik.SpiWR(0, 4, 256, WBuf, RBuf);

					switch(RBuf[0])
					{
						case 0:
							richTextBox1.AppendText("\n -消去済み-   :");
							break;
						case 16: // 0x10
							richTextBox1.AppendText("\n実行プログラム:");
							break;
						case 32: // 0x20
							richTextBox1.AppendText("\nテキスト      :");
							break;
						case 48: // 0x30
							richTextBox1.AppendText("\n設定          :");
							break;
						case 49: // 0x31
							richTextBox1.AppendText("\nFPGAコンフィグ:");
							break;
						case 50: // 0x32
							richTextBox1.AppendText("\nラジオメモリー:");
							break;
						case 51: // 0x33
							richTextBox1.AppendText("\nFIR係数データ :");
							break;
						case 52: // 0x34
							richTextBox1.AppendText("\nIIR係数データ :");
							break;
						case 53: // 0x35
							richTextBox1.AppendText("\nTuningデータ  :");
							break;
						case 255: // 0xff
							richTextBox1.AppendText("\n -終了(空き)- :");
							break;
						default:
							richTextBox1.AppendText("\n -未定義-     :");
							break;
					}
					richTextBox1.AppendText(adrs.ToString("x5"));
					for(int n=0; n<16; n++) { richTextBox1.AppendText(" " + RBuf[n].ToString("x2")); }
					f_length = 0;
					// Header bytes 1 to 3 hold the length, least significant first, so the bytes
					// 00 A0 00 give 0xA000.
					for(int n=3;n>0;n--) { f_length = (f_length<<8) + RBuf[n]; }
					// Add the 4 header bytes, then round up to the next 4 KiB boundary. A length
					// of 1000 gives 1004 (0x3EC), which becomes 0x1000; a length of 0x1FFC gives
					// exactly 0x2000 and is left as it is.
					f_length += 4;
					if((f_length & 0xfff) != 0) f_length = (f_length & 0xfff000) + 0x1000;
					adrs += f_length;
					// The 0xff entry has already been printed when this ends the walk, so the free
					// slot shows in the list.
					if(RBuf[0] == 255) break;
					// Running past the end of the chip without meeting an 0xff entry is reported
					// as a broken file system.
					if(adrs >= DataFlashSize)
					{
						richTextBox1.AppendText("\nファイルシステムが壊れています");
						Obvevik.Close();
						return;
					}
				}
				Obvevik.Close();
				richTextBox1.ScrollToCaret();
			}
		}
		private void button_read256bytes_Click(object sender, System.EventArgs e)
		{
			if(Obvevik.Open())
			{
				// The text box, labelled 0x, is read in base 16.
				int adrs = util.ToInt32(textBox_readadrs.Text, 16);
				ReadArray(adrs, 256);
				PrintData(RBuf, adrs, 256);
				Obvevik.Close();
			}
		}
		/// <summary>
		/// Decodes the radio memory entry (id 0x32) into the comma-separated text that
		/// button_writeradiomem loads, then shows it and saves it to a chosen file.
		/// </summary>
		private void button_readradiomem_Click(object sender, System.EventArgs e)
		{
			if(Obvevik.Open())
			{
				try
				{
					// SearchFs stops at either the wanted id or the first free entry. The id is
					// therefore read again, and 0xff means no radio memory exists.
					int adrs = SearchFs(50);
					if(adrs<0) return;
					ReadArray(adrs, 4);
					if(RBuf[0] == 255) return;
					int f_length = 0;
					for(int n=3;n>0;n--) { f_length = (f_length<<8) + RBuf[n]; }
					// Skip the header. The data is a series of 4 KiB banks, and f_length counts
					// down by one bank per pass.
					adrs += 4;

					SaveFileDialog SaveFileDialog1 = new SaveFileDialog();
					SaveFileDialog1.FileName = "ラジオ局メモリー設定リスト.txt";
					SaveFileDialog1.InitialDirectory = Directory.GetCurrentDirectory();
					SaveFileDialog1.Filter = "txt ファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*";
					SaveFileDialog1.FilterIndex = 1;
					SaveFileDialog1.Title = "保存先のファイルを選択してください";
					SaveFileDialog1.RestoreDirectory = true ;
					if(SaveFileDialog1.ShowDialog() == DialogResult.OK)
					{
						if(SaveFileDialog1.FileName != "")
						using(StreamWriter stb = new StreamWriter(SaveFileDialog1.FileName))
						{
							StringBuilder sb = new StringBuilder();

							while(f_length > 0)
							{
								// A bank header holds the bank number, 8 name bytes and 3 filler
								// bytes (12 in all). Only numbers below 10 are printed, as n*100
								// with three digits, so bank 3 prints as 300.
								ReadArray(adrs, 1);
								int n = RBuf[0];
								if(n < 10)
								{
									ReadArray(adrs+1, 8);
									string name = Encoding.ASCII.GetString(RBuf, 0, 8);
									sb.Append("\n//番号,ページ名or放送局名,周波数,Demode,HPF,LPF,Notch,Noise Can,FIR,AGC\n");
									sb.Append((n*100).ToString("000")+","+name+",,,,,,,,\n");
								}
								adrs += 12;
								// 255 records of 16 bytes follow the 12-byte header. With the 4
								// bytes skipped after the loop this totals 12+4080+4 = 4096, one
								// bank.
								for(int y=0; y<255; y++)
								{
									ReadArray(adrs, 16);
									// A first byte of 0 or 0xff marks an unused slot.
									if(RBuf[0] != 0 && RBuf[0] != 255)
									{
										// Byte 0 is the number with bit 7 set. Byte 1 packs LPF
										// (high 5 bits) and HPF (low 3), and byte 2 packs notch
										// and noise cancel the same way. Byte 3 packs demod (3
										// bits), FIR (3) and AGC (2): for example 0x49 gives demod
										// 2, FIR 2, AGC 1. Bytes 4 to 7 hold the frequency, least
										// significant first, and bytes 8 to 15 the ASCII name.
										int num = RBuf[0] & 0x7f;
										int lpf = RBuf[1] >> 3;
										int hpf = RBuf[1] & 0x7;
										int notch = RBuf[2] >> 3;
										int nc = RBuf[2] & 0x7;
										int demod = RBuf[3] >> 5;
										int fir = (RBuf[3] >> 2) & 0x7;
										int agc = RBuf[3] & 0x3;
										int frq = 0;
										for(int x=7; x >= 4; x--) frq = (frq<<8)+RBuf[x];
										byte[] na = new byte[8];
										for(int x=0; x<8; x++) na[x] = RBuf[x+8];
										string name = Encoding.ASCII.GetString(na, 0, 8);

										// The columns follow the order that button_writeradiomem
										// reads: number, name, frequency, demod, HPF, LPF, notch,
										// noise cancel, FIR, AGC.
										sb.Append(num.ToString()+","+name+","+frq.ToString()+","+demod.ToString()+","+hpf.ToString()+","+lpf.ToString()+","+notch.ToString()+","+nc.ToString()+","+fir.ToString()+","+agc.ToString()+"\n");
									}
									adrs += 16;
								}
								adrs += 4;
								f_length -= 0x1000;
							}
							richTextBox1.AppendText(sb.ToString());
							stb.WriteLine(sb.ToString());
						}
					}
				}
				catch(Exception err)
				{
					// Any exception, including a failed file write, ends up here, and finally
					// still closes the board.
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}
		/// <summary>
		/// Copies a .bit file byte for byte into the entry with id 0x31.
		/// </summary>
		private void button_writeconfig_Click(object sender, System.EventArgs e)
		{
			richTextBox1.AppendText("\n\nWrite FPGA config data to DataFlash");
			if(Obvevik.Open())
			{
				try
				{
					UnProtectAll();
					
					int id = 0x31;
					int adrs = SearchFs(id);
					if(adrs < 0) return;

					// An existing entry is not rewritten in place: it is marked invalid and the
					// data goes to the first free entry instead. When SearchFs already returned
					// free space, IsEmpty is true and that address is used directly.
					if(!IsEmpty(adrs))
					{
						if(!SetFsInvalid(adrs)) return;
						adrs = SearchFs(0xff); // search empty
						if(adrs < 0) return;
					}
					richTextBox1.AppendText("\nadrs = 0x"+adrs.ToString("x8"));

					string fn = FileSelect("bit");
					if(fn != "")
					using(FileStream fs = new FileStream(fn, FileMode.Open))
					{
						int f_length = (int)fs.Length;
						if(DataFlashSize-adrs < f_length+4) // 残り容量の確認
						{
							richTextBox1.AppendText("\n空きがありません。");
							return;
						}
						// The header records only the data length; every reader adds the 4 header
						// bytes itself.
						adrs = WriteHeader(adrs, id, f_length);

						while(f_length > 0)
						{
							// A write enable precedes every program command.
							SetWE();
							SetOpAdrs(WBuf, 0x02, adrs);
							// wb is the room left in the current 256-byte page, so no program
							// command crosses a page boundary. After a header at 0x3000, adrs is
							// 0x3004, the first chunk is 252 bytes and each later chunk is a full
							// 256.
							int wb = 256 - (adrs & 0xff);
							int ml = (wb < f_length)? wb : f_length;
							for(int n=0;n<ml;n++) WBuf[n+4] = (byte)fs.ReadByte();
							Obvevik.SpiWR(0, ml+4, 0, WBuf, RBuf);
							adrs += ml;
							f_length -= ml;
							richTextBox1.AppendText("\nwritten = "+ml.ToString() + "  remain = "+f_length.ToString());
						}
					}
				}
				catch(Exception err)
				{
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					// This runs on every exit, including early returns and a declined
					// confirmation, so the chip is protected again.
					ProtectAll();
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Builds the fixed 40960-byte radio memory image (10 banks of 4 KiB) from text in the
		/// format button_readradiomem produces, and writes it as id 0x32.
		/// </summary>
		private void button_writeradiomem_Click(object sender, System.EventArgs e)
		{
			richTextBox1.AppendText("\n\nWrite PRE-1 Radio channel memory data to DataFlash");
			if(Obvevik.Open())
			{
				try
				{
					UnProtectAll();

					int f_length = 40960;
					int id = 0x32;
					int adrs = SearchFs(id);
					if(adrs < 0) return;

					if(!IsEmpty(adrs))
					{
						if(!SetFsInvalid(adrs)) return;
						adrs = SearchFs(0xff); // search empty
						if(adrs < 0) return;
					}
					richTextBox1.AppendText("\nadrs = 0x"+adrs.ToString("x8"));

					if(DataFlashSize-adrs < f_length+4) // 残り容量の確認
					{
						richTextBox1.AppendText("\n空きがありません。");
						return;
					}
					string fn = FileSelect("txt");
					if(fn != "")
					{
						string[] LoadData = System.IO.File.ReadAllLines(fn);
						byte[] Buf = new byte[f_length];
						// Slots left unfilled stay 0xff, which the reader skips as unused.
						for(int n=0;n<f_length;n++) Buf[n] = 0xff;

						int nn = 0;
						int bn = 0;
						int n0 = 0;
						for(int n=0;n<LoadData.Length;n++)
						{
							string[] data = LoadData[n].Split(',');
							try{
							// Lines whose first field is not an integer, such as comment lines and
							// blank lines, are skipped. After that point a missing field throws,
							// and the outer catch ends the handler before anything is written.
							n0 = Convert.ToInt32(data[0]); }catch{continue; }
							int frq = util.ToInt32(data[2]);
							int demod = util.ToInt32(data[3]);
							int hpf = util.ToInt32(data[4]);
							int lpf = util.ToInt32(data[5]);
							int nch = util.ToInt32(data[6]);
							int noic = util.ToInt32(data[7]);
							int fir = util.ToInt32(data[8]);
							int agc = util.ToInt32(data[9]);
							// Padding with eight spaces guarantees at least 8 bytes for the name
							// copy; longer names are cut to 8.
							data[1] += "        ";
							byte[] na = System.Text.Encoding.ASCII.GetBytes(data[1]);

							richTextBox1.AppendText("\nnum="+n0.ToString()+" name="+data[1]+" freq="+frq.ToString()+" demod="+demod.ToString()+" hpf="+hpf.ToString()+" lpf="+lpf.ToString()+" notch="+nch.ToString()+" noican="+noic.ToString()+" fir="+fir.ToString()+" agc="+agc.ToString());

							// A zero frequency marks a bank line. Its number divided by 100 picks
							// the bank: 300 gives bank 3 at offset 0x3000, and the records that
							// follow are placed after its 12-byte header. Only bank numbers 0 to 9
							// fit the buffer.
							if(frq==0) // bank number
							{
								bn = n0/100;
								nn = bn*0x1000;
								Buf[nn++] = (byte)bn;
								for(int j=0;j<8;j++) Buf[nn++] = na[j];
								for(int j=0;j<3;j++) Buf[nn++] = 0xff;
								for(int j=0;j<12;j++) richTextBox1.AppendText(" "+Buf[nn-12+j].ToString("x2"));
							}
							else
							{
								// The packing mirrors the reader: bit 7 flags a used record, and
								// the frequency is stored least significant byte first.
								Buf[nn++] = (byte)(n0+128);
								Buf[nn++] = (byte)((lpf<<3)+hpf);
								Buf[nn++] = (byte)((nch<<3)+noic);
								Buf[nn++] = (byte)((demod<<5)+(fir<<2)+agc);
								Buf[nn++] = (byte)frq;
								Buf[nn++] = (byte)(frq>>8);
								Buf[nn++] = (byte)(frq>>16);
								Buf[nn++] = (byte)(frq>>24);
								for(int j=0;j<8;j++) Buf[nn++] = na[j];
								for(int j=0;j<16;j++) richTextBox1.AppendText(" "+Buf[nn-16+j].ToString("x2"));
							}
						}
						int Bc = 0;
						adrs = WriteHeader(adrs, id, f_length); // ヘッダー

						while(f_length > 0)
						{
							SetWE();
							SetOpAdrs(WBuf, 0x02, adrs);
							int wb = 256 - (adrs & 0xff);
							int ml = (wb < f_length)? wb : f_length;
							for(int n=0;n<ml;n++) WBuf[n+4] = Buf[Bc++];
							Obvevik.SpiWR(0, ml+4, 0, WBuf, RBuf);
							adrs += ml;
							f_length -= ml;
							richTextBox1.AppendText("\nwritten = "+ml.ToString() + "  remain = "+f_length.ToString());
						}
					}
				}
				catch(Exception err)
				{
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					ProtectAll();
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Converts a text list of FIR filters into a binary image for id 0x33. A header line
		/// starting with LPF (type 1) or HILBERT (type 0xb) gives fc, n and tn, and (tn+1)*n
		/// coefficient lines then follow before the next header is looked for.
		/// </summary>
		private void button_writefir_Click(object sender, System.EventArgs e)
		{
			richTextBox1.AppendText("\n\nWrite FIR coefficient data to DataFlash");
			if(Obvevik.Open())
			{
				try
				{
					UnProtectAll();
					
					int id = 0x33;
					int adrs = SearchFs(id);
					if(adrs < 0) return;

					if(!IsEmpty(adrs))
					{
						if(!SetFsInvalid(adrs)) return;
						adrs = SearchFs(0xff); // search empty
						if(adrs < 0) return;
					}
					richTextBox1.AppendText("\nadrs = 0x"+adrs.ToString("x8"));

					string fn = FileSelect("txt");
					if(fn != "")
					{
						string[] LoadData = System.IO.File.ReadAllLines(fn);
						byte[] Buf = new byte[0x10000];
						int di = 0; int typ=0; int fc = 0; int n = 0; int tn = 0; int tp=0;
						for(int i=0;i<LoadData.Length;i++)
						{
							try 
							{
								string[] data = LoadData[i].Split(',');
								if(tp==0)
								{
									if(data[0].StartsWith("LPF")) typ = 1;
									else if(data[0].StartsWith("HILBERT")) typ = 0xb;
									else continue;
									fc = Convert.ToInt32(data[1]);
									n = Convert.ToInt32(data[2]);
									tn = Convert.ToInt32(data[3]);
									tp = (tn+1)*n;
									// Each filter starts with the type, tn, a zero byte and n,
									// then fc as a 4-byte little-endian integer.
									Buf[di++] = (byte)typ;
									Buf[di++] = (byte)tn;
									Buf[di++] = 0;
									Buf[di++] = (byte)n;
									di = SetBuf(fc, Buf, di);
									richTextBox1.AppendText("\ntyp="+typ.ToString()+"  fc="+fc.ToString()+"  n="+n.ToString()+"  tap="+tn.ToString());
								}
								else
								{
									double d = Convert.ToDouble(data[0]);
									// Coefficients become fixed point with 17 fractional bits:
									// 0.25 × 0x20000 = 32768, and adding 0.5 before truncating
									// rounds it, giving 32768.
									int dd = (int)(d * 0x20000+0.5);
									di = SetBuf(dd, Buf, di);
									tp--;
								}
							}
							catch{}
						}
						// tl is the total number of bytes built; Buf holds at most 0x10000.
						int tl = di;
						di = 0;


						if(DataFlashSize-adrs < tl+4) // 残り容量の確認
						{
							richTextBox1.AppendText("\n空きがありません。");
							return;
						}
						adrs = WriteHeader(adrs, id, tl); // ヘッダー

						while(tl > 0)
						{
							SetWE();
							SetOpAdrs(WBuf, 0x02, adrs);
							int wb = 256 - (adrs & 0xff);
							int ml = (wb < tl)? wb : tl;
							for(int n1=0;n1<ml;n1++) WBuf[n1+4] = Buf[di++];
							Obvevik.SpiWR(0, ml+4, 0, WBuf, RBuf);
							adrs += ml;
							tl -= ml;
							richTextBox1.AppendText("\nwritten = "+ml.ToString() + "  remain = "+tl.ToString());
						}
					}
				}
				catch(Exception err)
				{
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					ProtectAll();
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Converts IIR filter text for id 0x34. Header lines name the type (LPF 1, HPF 2, BPF 4,
		/// NOTCH 5, PEAKING 7, LOWSHELF 8, HIGHSHELF 9) along with fc and n, and only BPF also
		/// takes a bandwidth from field 3. Then n groups of six coefficient lines follow.
		/// </summary>
		private void button_writeiir_Click(object sender, System.EventArgs e)
		{
			richTextBox1.AppendText("\n\nWrite IIR coefficient data to DataFlash");
			if(Obvevik.Open())
			{
				try
				{
					UnProtectAll();
					
					int id = 0x34;
					int adrs = SearchFs(id);
					if(adrs < 0) return;

					if(!IsEmpty(adrs))
					{
						if(!SetFsInvalid(adrs)) return;
						adrs = SearchFs(0xff); // search empty
						if(adrs < 0) return;
					}
					richTextBox1.AppendText("\nadrs = 0x"+adrs.ToString("x8"));

					string fn = FileSelect("txt");
					if(fn != "")
					{
						string[] LoadData = System.IO.File.ReadAllLines(fn);
						byte[] Buf = new byte[0x10000];
						int di = 0; int typ=0; int fc = 0; int n = 0; int tn = 0; int tl=0;
						double[] d = new double[8];
						for(int i=0;i<LoadData.Length;i++)
						{
							try
							{
								string[] data = LoadData[i].Split(',');
								if(n==0)
								{
									if(data[0].StartsWith("LPF")) typ = 1;
									else if(data[0].StartsWith("HPF")) typ = 2;
									else if(data[0].StartsWith("BPF")) typ = 4;
									else if(data[0].StartsWith("NOTCH")) typ = 5;
									else if(data[0].StartsWith("PEAKING")) typ = 7;
									else if(data[0].StartsWith("LOWSHELF")) typ = 8;
									else if(data[0].StartsWith("HIGHSHELF")) typ = 9;
									else continue;

									fc = Convert.ToInt32(data[1]);
									n = Convert.ToInt32(data[2]);
									tn = (typ==4)? Convert.ToInt32(data[3]) : 0;

									Buf[di++] = (byte)typ;
									Buf[di++] = (byte)tn;
									Buf[di++] = 0;
									Buf[di++] = (byte)n;
									di = SetBuf(fc, Buf, di);
									richTextBox1.AppendText("\ntyp="+typ.ToString()+"  fc="+fc.ToString()+"  n="+n.ToString()+"  bw="+tn.ToString());
								}
								else
								{
									// Six values are collected per group. n counts the groups
									// still expected, and a new header is looked for only once it
									// reaches 0.
									d[tl] = Convert.ToDouble(data[0]);
									tl++;
									if(tl == 6)
									{
										// Each group is normalised by its fourth value. The first
										// three are divided by it, the fifth and sixth are divided
										// and negated, and the fourth and the two added slots
										// become 0, giving eight words.
										for(int j=0;j<3;j++) d[j] = d[j]/d[3];
										for(int j=4;j<6;j++) d[j] = -d[j]/d[3];
										for(int j=6;j<8;j++) d[j] = 0;
										d[3] = 0;

										for(int j=0;j<8;j++)
										{
											// Scale by 0x1ffff/4 (32767.75) and truncate: 1.0
											// becomes 32767 and 0.5 becomes 16383. Each group
											// therefore adds 32 bytes.
											int dd = (int)(d[j] * 0x1ffff / 4.0);
											di = SetBuf(dd, Buf, di);
										}
										tl = 0;
										n--;
									}
								}
							}
							catch{}
						}
						int tx = di;
						di = 0;


						if(DataFlashSize-adrs < tx+4) // 残り容量の確認
						{
							richTextBox1.AppendText("\n空きがありません。");
							return;
						}
						adrs = WriteHeader(adrs, id, tx); // ヘッダー

						while(tx > 0)
						{
							SetWE();
							SetOpAdrs(WBuf, 0x02, adrs);
							int wb = 256 - (adrs & 0xff);
							int ml = (wb < tx)? wb : tx;
							for(int n1=0;n1<ml;n1++) WBuf[n1+4] = Buf[di++];
							Obvevik.SpiWR(0, ml+4, 0, WBuf, RBuf);
							adrs += ml;
							tx -= ml;
							richTextBox1.AppendText("\nwritten = "+ml.ToString() + "  remain = "+tx.ToString());
						}
					}
				}
				catch(Exception err)
				{
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					ProtectAll();
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Each line band,freq,t1..t4 becomes a 9-byte record: the band, the frequency as 4
		/// little-endian bytes, then the four tuning values as single bytes. Lines that fail to
		/// parse are dropped by the empty catch.
		/// </summary>
		private void button_writetuning_Click(object sender, System.EventArgs e)
		{
			richTextBox1.AppendText("\n\nWrite PRE-1 Tuning data to DataFlash");
			if(Obvevik.Open())
			{
				try
				{
					UnProtectAll();
					
					int id = 0x35;
					int adrs = SearchFs(id);
					if(adrs < 0) return;

					if(!IsEmpty(adrs))
					{
						if(!SetFsInvalid(adrs)) return;
						adrs = SearchFs(0xff); // search empty
						if(adrs < 0) return;
					}
					richTextBox1.AppendText("\nadrs = 0x"+adrs.ToString("x8"));

					string fn = FileSelect("txt");
					if(fn != "")
					{
						string[] LoadData = System.IO.File.ReadAllLines(fn);
						byte[] Buf = new byte[0x10000];
						int di = 0;
						for(int i=0;i<LoadData.Length;i++)
						{
							try 
							{
								string[] data = LoadData[i].Split(',');

								int bd = Convert.ToInt32(data[0]);
								int frq = Convert.ToInt32(data[1]);
								int t1 = Convert.ToInt32(data[2]);
								int t2 = Convert.ToInt32(data[3]);
								int t3 = Convert.ToInt32(data[4]);
								int t4 = Convert.ToInt32(data[5]);
								richTextBox1.AppendText("\nband="+bd.ToString()+" freq="+frq.ToString()+" tune1="+t1.ToString()+" tune2="+t2.ToString()+" tune3="+t3.ToString()+" tune4="+t4.ToString());
								Buf[di++] = (byte)bd;
								Buf[di++] = (byte)frq;
								Buf[di++] = (byte)(frq>>8);
								Buf[di++] = (byte)(frq>>16);
								Buf[di++] = (byte)(frq>>24);
								Buf[di++] = (byte)t1;
								Buf[di++] = (byte)t2;
								Buf[di++] = (byte)t3;
								Buf[di++] = (byte)t4;
							}
							catch{}
						}
						int tl = di;
						di = 0;


						if(DataFlashSize-adrs < tl+4) // 残り容量の確認
						{
							richTextBox1.AppendText("\n空きがありません。");
							return;
						}
						adrs = WriteHeader(adrs, id, tl); // ヘッダー

						while(tl > 0)
						{
							SetWE();
							SetOpAdrs(WBuf, 0x02, adrs);
							int wb = 256 - (adrs & 0xff);
							int ml = (wb < tl)? wb : tl;
							for(int n1=0;n1<ml;n1++) WBuf[n1+4] = Buf[di++];
							Obvevik.SpiWR(0, ml+4, 0, WBuf, RBuf);
							adrs += ml;
							tl -= ml;
							richTextBox1.AppendText("\nwritten = "+ml.ToString() + "  remain = "+tl.ToString());
						}
					}
				}
				catch(Exception err)
				{
					richTextBox1.AppendText("\nerror = "+err.Message);
				}
				finally
				{
					ProtectAll();
					Obvevik.Close();
				}
			}
			else
			{
				richTextBox1.AppendText("\nCan't open CYREVIA-1 board");
			}
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Erases the whole chip after a Yes answer, then waits for the busy bit to clear before
		/// protecting the chip again.
		/// </summary>
		private void button_chiperase_Click(object sender, System.EventArgs e)
		{
			if(Obvevik.Open())
			{
				richTextBox1.AppendText("\n\nChip Erase start");
				if(MessageBox.Show("DATA FLASH 上のデータをすべて消去します。\nよろしいですか？", "",
					MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
				{
					richTextBox1.AppendText("\n中断されました。");
				}
				else
				{
					UnProtectAll();
					// UnProtectAll issued its own write enable for the status write; this SetWE
					// arms the 0x60 erase command itself.
					SetWE();
					PrintStatus();
					WBuf[0] = 0x60;
					Obvevik.SpiWR(0, 1, 0, WBuf, RBuf);
					while((ReadStatus() & 0x01) != 0) {} // 消去完了 (Ready) を待つ
					ProtectAll();
				}
				Obvevik.Close();
			}
		}

		/// <summary>
		/// Decodes status register 1 bit by bit: 7 is the protection lock, 6 the program mode, 5
		/// the program/erase result, 4 the WP pin, 3 and 2 the protection field, 1 write enable and
		/// 0 busy. For 0x1c it prints SPR_Unlock BytePage Success /WP All_Prtct /WE Ready.
		/// </summary>
		private void PrintStatus()
		{
			int n = ReadStatus();
			string spr = ((n & 0x80)!=0)? " SPR_Lock" : " SPR_Unlock" ;
			string pm = ((n & 0x40)!=0)? " Seq" : " BytePage" ;
			string pf = ((n & 0x20)!=0)? " Error" : " Success" ;
			string wp = ((n & 0x10)!=0)? " /WP" : " WP" ;
			string wpp;
			switch((n & 0x0c)>>2)
			{
				case 0:
					wpp = " All_Unprtct";
					break;
				case 1:
					wpp = " Some_Prtct";
					break;
				case 2:
					wpp = " Reserved";
					break;
				default:
					wpp = " All_Prtct";
					break;
			}
			string we = ((n & 0x02)!=0)? " WE" : " /WE" ;
			string ry = ((n & 0x01)!=0)? " Busy" : " Ready" ;

			richTextBox1.AppendText("\n"+n.ToString("x2")+":"+spr+pm+pf+wp+wpp+we+ry);
			richTextBox1.ScrollToCaret();
		}
		private int ReadStatus() // read Status Register 1
		{
			// Opcode 0x05 followed by a single read byte, which is returned from RBuf[0].
			WBuf[0] = 0x05;
			Obvevik.SpiWR(0, 1, 1, WBuf, RBuf);
			return RBuf[0];
		}

		/// <summary>
		/// Puts the opcode in Buf[0] and the low 24 bits of adrs in Buf[1..3], most significant
		/// first, so 0x12345 gives 01 23 45. Higher bits are dropped.
		/// </summary>
		private void SetOpAdrs(byte[] Buf, byte id, int adrs)
		{
			Buf[0] = id;
			for(int j=1;j<4;j++)
			{
				Buf[j] = (byte)((adrs & 0xff0000)>>16);
				adrs <<= 8;
			}
		}

		/// <summary>
		/// Hex dump of the first n bytes of Buf, 16 per line, each line prefixed with its 5-digit
		/// hex address. n = 20 gives one full line and one line of 4.
		/// </summary>
		private void PrintData(byte[] Buf, int adrs, int n)
		{
			StringBuilder sb = new StringBuilder();
			int bp = 0;
			sb.Append("\n");
			while(bp < n)
			{
				sb.Append("\n"+ adrs.ToString("x5")+":");
				for(int x=0; x<16; x++)
				{
					adrs++;
					sb.Append(" "+ Buf[bp++].ToString("x2"));
					if(bp == n) break;
				}
			}
			richTextBox1.AppendText(sb.ToString());
			richTextBox1.ScrollToCaret();
		}

		/// <summary>
		/// Writes 0x00 to status register 1 (opcode 0x01) after a write enable, clearing the
		/// protection field. Every write handler and the chip erase call this first.
		/// </summary>
		private void UnProtectAll()
		{
			SetWE();
			WBuf[0] = 0x01;
			WBuf[1] = 0x00;
			Obvevik.SpiWR(0, 2, 0, WBuf, RBuf);
			PrintStatus();			// Status Reg 1 のプロテクトを解除、SPRlock=0
		}
		private void ProtectAll()
		{
			// Writes 0x3c, which sets the protection field to 3; PrintStatus decodes that as
			// All_Prtct.
			SetWE();
			WBuf[0] = 0x01;
			WBuf[1] = 0x3c;
			Obvevik.SpiWR(0, 2, 0, WBuf, RBuf);
			PrintStatus();			// Status Reg 1 のプロテクト、SPRlock=0
		}

		/// <summary>
		/// Returns the chosen path, or an empty string on cancel, which every caller checks before
		/// opening the file.
		/// </summary>
		private string FileSelect(string ext)
		{
			string FileName = "";
			OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
			OpenFileDialog1.InitialDirectory = Directory.GetCurrentDirectory();
			OpenFileDialog1.Filter = ext + " ファイル (*." + ext + ")|*." + ext + "|すべてのファイル (*.*)|*.*" ;
			OpenFileDialog1.FilterIndex = 1;
			OpenFileDialog1.Title = ext + " ファイルを選択してください";
			if(OpenFileDialog1.ShowDialog() == DialogResult.OK)
			{
				FileName = OpenFileDialog1.FileName;
				richTextBox1.AppendText("\n"+ext+" file = "+FileName);
			}
			else
			{
				richTextBox1.AppendText("\nNo file selected");
			}
			return FileName;
		}

		/// <summary>
		/// Programs the 4-byte header at adrs: the id, then the length in three bytes, least
		/// significant first, so 40960 (0xA000) gives 00 A0 00. Returns the address where the data
		/// begins.
		/// </summary>
		private int WriteHeader(int adrs, int id, int length)
		{
			SetWE();
			SetOpAdrs(WBuf, 0x02, adrs);
			WBuf[4] = (byte)id; // id
			for(int i=0;i<3;i++) WBuf[5+i] = (byte)(length >> (i*8)); // length
			Obvevik.SpiWR(0, 8, 0, WBuf, RBuf);
			return adrs+4;
		}

		/// <summary>
		/// Reads length bytes starting at adrs into RBuf using opcode 3.
		/// </summary>
		private void ReadArray(int adrs, int length)
		{
			SetOpAdrs(WBuf, 0x03, adrs);
			Obvevik.SpiWR(0, 4, length, WBuf, RBuf);
		}

		/// <summary>
		/// True when the id byte at adrs is 0xff, meaning SearchFs stopped at free space rather
		/// than at an existing entry.
		/// </summary>
		private bool IsEmpty(int adrs)
		{
			ReadArray(adrs,1);
			return (RBuf[0] == 0xff);
		}

		/// <summary>
		/// Marks an existing entry invalid by programming its id byte to 0, after asking the user.
		/// The length bytes stay, so SearchFs and the file listing still step over it. Returns
		/// false only when the user declines; an 0xff slot needs no change.
		/// </summary>
		private bool SetFsInvalid(int adrs)
		{
			ReadArray(adrs,1);
			if(RBuf[0] != 0xff)
			{
				if(MessageBox.Show("ファイルが存在します。\n消去してもよろしいですか？", "",
					MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
				{
					richTextBox1.AppendText("\n中断されました。");
					return false;
				}
				SetWE();
				SetOpAdrs(WBuf, 0x02, adrs);
				WBuf[4] = 0;
				Obvevik.SpiWR(0, 5, 0, WBuf, RBuf);
			}
			return true;
		}

		/// <summary>
		/// Opcode 0x06, sent on its own with nothing read back.
		/// </summary>
		private void SetWE()
		{
			WBuf[0] = 0x06;
			Obvevik.SpiWR(0, 1, 0, WBuf, RBuf);
		}

		/// <summary>
		/// Walks the entries from address 0 and returns the address of the first one whose id
		/// equals id or is 0xff, whichever comes first; callers read the id again to tell which.
		/// Entries marked 0 are stepped over by their length. Returns -1, with a message, when the
		/// walk passes the end of the chip.
		/// </summary>
		private int SearchFs(int id)
		{
			int f_length = 0;
			int adrs = 0;
			while(adrs < DataFlashSize)
			{
				SetOpAdrs(WBuf, 3, adrs);
				Obvevik.SpiWR(0, 4, 4, WBuf, RBuf);
				if(RBuf[0] == id) break; // 該当モジュール発見
				if(RBuf[0] == 0xff) break; // これ以上データなし
				f_length = 0;
				for(int n=3;n>0;n--) { f_length = (f_length<<8) + RBuf[n]; }
				f_length += 4;
				if((f_length & 0xfff) != 0) f_length = (f_length & 0xfff000) + 0x1000;
				adrs += f_length;
			}
			if(adrs >= DataFlashSize)
			{
				richTextBox1.AppendText("\nファイルシステムが壊れています");
				return -1;
			}
			return adrs;
		}

		/// <summary>
		/// Stores d as 4 bytes, least significant first, at Buf[wc] and returns the next free
		/// index: 0x12345678 gives 78 56 34 12.
		/// </summary>
		private int SetBuf(int d, byte[] Buf, int wc)
		{
			for(int i=0;i<4;i++)
			{ 
				Buf[wc++] = (byte)(d & 0xff);
				d >>= 8;
			}
			return wc;
		}
		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナ生成のコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.button_fsread = new System.Windows.Forms.Button();
			this.richTextBox1 = new System.Windows.Forms.RichTextBox();
			this.button_read256bytes = new System.Windows.Forms.Button();
			this.textBox_readadrs = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.button_writeconfig = new System.Windows.Forms.Button();
			this.button_writeradiomem = new System.Windows.Forms.Button();
			this.button_chiperase = new System.Windows.Forms.Button();
			this.button_writefir = new System.Windows.Forms.Button();
			this.button_writeiir = new System.Windows.Forms.Button();
			this.button_writetuning = new System.Windows.Forms.Button();
			this.button_readradiomem = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button_fsread
			// 
			this.button_fsread.BackColor = System.Drawing.Color.LightCyan;
			this.button_fsread.Location = new System.Drawing.Point(18, 18);
			this.button_fsread.Name = "button_fsread";
			this.button_fsread.Size = new System.Drawing.Size(110, 23);
			this.button_fsread.TabIndex = 0;
			this.button_fsread.Text = "Read FileSystem";
			this.button_fsread.UseVisualStyleBackColor = false;
			this.button_fsread.Click += new System.EventHandler(this.button_fsread_Click);
			// 
			// richTextBox1
			// 
			this.richTextBox1.Font = new System.Drawing.Font("ＭＳ ゴシック", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.richTextBox1.Location = new System.Drawing.Point(148, 18);
			this.richTextBox1.Name = "richTextBox1";
			this.richTextBox1.Size = new System.Drawing.Size(439, 306);
			this.richTextBox1.TabIndex = 1;
			this.richTextBox1.Text = "";
			// 
			// button_read256bytes
			// 
			this.button_read256bytes.BackColor = System.Drawing.Color.LightYellow;
			this.button_read256bytes.Location = new System.Drawing.Point(18, 47);
			this.button_read256bytes.Name = "button_read256bytes";
			this.button_read256bytes.Size = new System.Drawing.Size(110, 23);
			this.button_read256bytes.TabIndex = 0;
			this.button_read256bytes.Text = "Read 256bytes";
			this.button_read256bytes.UseVisualStyleBackColor = false;
			this.button_read256bytes.Click += new System.EventHandler(this.button_read256bytes_Click);
			// 
			// textBox_readadrs
			// 
			this.textBox_readadrs.Location = new System.Drawing.Point(86, 76);
			this.textBox_readadrs.Name = "textBox_readadrs";
			this.textBox_readadrs.Size = new System.Drawing.Size(40, 19);
			this.textBox_readadrs.TabIndex = 2;
			this.textBox_readadrs.Text = "00000";
			this.textBox_readadrs.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(65, 79);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(17, 12);
			this.label1.TabIndex = 3;
			this.label1.Text = "0x";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// button_writeconfig
			// 
			this.button_writeconfig.BackColor = System.Drawing.Color.MistyRose;
			this.button_writeconfig.Location = new System.Drawing.Point(18, 143);
			this.button_writeconfig.Name = "button_writeconfig";
			this.button_writeconfig.Size = new System.Drawing.Size(110, 23);
			this.button_writeconfig.TabIndex = 0;
			this.button_writeconfig.Text = "Write ConfigData";
			this.button_writeconfig.UseVisualStyleBackColor = false;
			this.button_writeconfig.Click += new System.EventHandler(this.button_writeconfig_Click);
			// 
			// button_writeradiomem
			// 
			this.button_writeradiomem.BackColor = System.Drawing.Color.MistyRose;
			this.button_writeradiomem.Location = new System.Drawing.Point(18, 172);
			this.button_writeradiomem.Name = "button_writeradiomem";
			this.button_writeradiomem.Size = new System.Drawing.Size(110, 23);
			this.button_writeradiomem.TabIndex = 0;
			this.button_writeradiomem.Text = "Write RadioMem";
			this.button_writeradiomem.UseVisualStyleBackColor = false;
			this.button_writeradiomem.Click += new System.EventHandler(this.button_writeradiomem_Click);
			// 
			// button_chiperase
			// 
			this.button_chiperase.BackColor = System.Drawing.Color.Gold;
			this.button_chiperase.Location = new System.Drawing.Point(18, 301);
			this.button_chiperase.Name = "button_chiperase";
			this.button_chiperase.Size = new System.Drawing.Size(110, 23);
			this.button_chiperase.TabIndex = 0;
			this.button_chiperase.Text = "データ全消去";
			this.button_chiperase.UseVisualStyleBackColor = false;
			this.button_chiperase.Click += new System.EventHandler(this.button_chiperase_Click);
			// 
			// button_writefir
			// 
			this.button_writefir.BackColor = System.Drawing.Color.MistyRose;
			this.button_writefir.Location = new System.Drawing.Point(18, 201);
			this.button_writefir.Name = "button_writefir";
			this.button_writefir.Size = new System.Drawing.Size(110, 23);
			this.button_writefir.TabIndex = 0;
			this.button_writefir.Text = "Write FIR data";
			this.button_writefir.UseVisualStyleBackColor = false;
			this.button_writefir.Click += new System.EventHandler(this.button_writefir_Click);
			// 
			// button_writeiir
			// 
			this.button_writeiir.BackColor = System.Drawing.Color.MistyRose;
			this.button_writeiir.Location = new System.Drawing.Point(18, 230);
			this.button_writeiir.Name = "button_writeiir";
			this.button_writeiir.Size = new System.Drawing.Size(110, 23);
			this.button_writeiir.TabIndex = 0;
			this.button_writeiir.Text = "Write IIR data";
			this.button_writeiir.UseVisualStyleBackColor = false;
			this.button_writeiir.Click += new System.EventHandler(this.button_writeiir_Click);
			// 
			// button_writetuning
			// 
			this.button_writetuning.BackColor = System.Drawing.Color.MistyRose;
			this.button_writetuning.Location = new System.Drawing.Point(18, 259);
			this.button_writetuning.Name = "button_writetuning";
			this.button_writetuning.Size = new System.Drawing.Size(110, 23);
			this.button_writetuning.TabIndex = 0;
			this.button_writetuning.Text = "Write Tuning data";
			this.button_writetuning.UseVisualStyleBackColor = false;
			this.button_writetuning.Click += new System.EventHandler(this.button_writetuning_Click);
			// 
			// button_readradiomem
			// 
			this.button_readradiomem.BackColor = System.Drawing.Color.LightYellow;
			this.button_readradiomem.Location = new System.Drawing.Point(18, 101);
			this.button_readradiomem.Name = "button_readradiomem";
			this.button_readradiomem.Size = new System.Drawing.Size(110, 23);
			this.button_readradiomem.TabIndex = 0;
			this.button_readradiomem.Text = "Read RadioMem";
			this.button_readradiomem.UseVisualStyleBackColor = false;
			this.button_readradiomem.Click += new System.EventHandler(this.button_readradiomem_Click);
			// 
			// DataFlashForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.GhostWhite;
			this.ClientSize = new System.Drawing.Size(602, 343);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox_readadrs);
			this.Controls.Add(this.richTextBox1);
			this.Controls.Add(this.button_readradiomem);
			this.Controls.Add(this.button_read256bytes);
			this.Controls.Add(this.button_fsread);
			this.Controls.Add(this.button_writetuning);
			this.Controls.Add(this.button_writeiir);
			this.Controls.Add(this.button_writefir);
			this.Controls.Add(this.button_writeradiomem);
			this.Controls.Add(this.button_chiperase);
			this.Controls.Add(this.button_writeconfig);
			this.Name = "DataFlashForm";
			this.Text = "DataFlashForm";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
