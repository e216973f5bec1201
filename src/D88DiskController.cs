/*
 * Reads a D88 floppy image into memory, lists its directory, copies files out to the host disk,
 * adds host files into the image and saves the changed image under a new name. D88Load must run
 * first. It picks the geometry from the media byte, maps surface/track/sector keys to sector
 * header offsets, and calls readdirectory, which fills d88filetable and sets the FAT address that
 * extraction, free-cluster counting and adding rely on. extractfile and addfile walk or build
 * cluster chains in the FAT and turn each cluster into a physical sector run through
 * ClusterToTrackSurfaceSecter. All edits go into the shared buf array, which D88write writes out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;

namespace d88disk98
{
    class D88DiskController
    {
        /// <summary>
        /// Number of four-byte track offset slots in the image header, so the header ends at 0x20 +
        /// 164*4 = 0x2B0, where the first sector header begins.
        /// </summary>
        int D88Ntracks=164;
        /// <summary>
        /// Set by D88Load to one more than the highest slot with a nonzero offset.
        /// </summary>
        int Ntracks;
        int Nclusters_2D = 160;
        int Nclusters_2DD = 160;
        int Nclusters_2HD = 154;
        int Nclusters;
        int Size_of_Sector = 256;
        int Nsectors_of_Cluster_2D = 8;
        int Nsectors_of_Cluster_2DD = 16;
        int Nsectors_of_Cluster_2HD = 26;
        /// <summary>
        /// Nclusters and Nsectors_of_Cluster are chosen per media type in D88Load; Nclusters bounds
        /// FAT scans and Nsectors_of_Cluster is the run of sectors one cluster covers.
        /// </summary>
        int Nsectors_of_Cluster;

        /// <summary>
        /// Number of directory sectors, counted from sector 1 of the directory track, that
        /// readdirectory and _addfilename scan.
        /// </summary>
        int directorySectorLength=12;

        // Surface,Track,Sector
        SurfaceTrackSectorSet DIR_2D = new SurfaceTrackSectorSet(1,18,1);
        int DirectorySectorLength_2D = 12;
        SurfaceTrackSectorSet DIR_2DD = new SurfaceTrackSectorSet(0, 40, 1);
        int DirectorySectorLength_2DD = 12;
        SurfaceTrackSectorSet DIR_2HD = new SurfaceTrackSectorSet(0, 35, 1);
        int DirectorySectorLength_2HD = 12;

        /// <summary>
        /// Both FAT copies sit on the directory track; D88Load requires their first 16 bytes to
        /// match, and addfile copies FAT1 over FAT2 after each change.
        /// </summary>
        SurfaceTrackSectorSet FAT1_2D = new SurfaceTrackSectorSet(1, 18, 14);
        SurfaceTrackSectorSet FAT2_2D = new SurfaceTrackSectorSet(1, 18, 15);
        SurfaceTrackSectorSet FAT1_2DD = new SurfaceTrackSectorSet(0, 40, 14);
        SurfaceTrackSectorSet FAT2_2DD = new SurfaceTrackSectorSet(0, 40, 15);
        SurfaceTrackSectorSet FAT1_2HD = new SurfaceTrackSectorSet(0, 35, 24);
        SurfaceTrackSectorSet FAT2_2HD = new SurfaceTrackSectorSet(0, 35, 25);

        /// <summary>
        /// Geometry picked for the loaded image by D88Load.
        /// </summary>
        SurfaceTrackSectorSet dir;
        SurfaceTrackSectorSet fat1;
        SurfaceTrackSectorSet fat2;

        /// <summary>
        /// One item per listed directory slot, in directory order; its index is the n that
        /// extractfile takes.
        /// </summary>
        public List<D88filetable> d88filetable = new List<D88filetable>();

        /// <summary>
        /// Maps surface*65536 + track*256 + sector to the offset of that sector's 16-byte header in
        /// buf; sector data starts 0x10 past the stored offset.
        /// </summary>
        Dictionary<int, int> DicSurfaceTrackSectorToAddress = new Dictionary<int, int>();

        /// <summary>
        /// Offset in buf of FAT1's data, one byte per cluster; set by readdirectory.
        /// </summary>
        int AdrsFAT;

        public string d88filename;

        /// <summary>
        /// The whole image; every read and edit works on this array until D88write saves it.
        /// </summary>
        byte[] buf;

        int[] TrackOffset;

        public D88DiskController()
        {
            TrackOffset = new int[D88Ntracks + 1];
        }

        public bool D88Load(string _filename){
	
	        d88filename=_filename;
	        if(File.Exists(d88filename)==false)return false;

	        buf=File.ReadAllBytes(d88filename);

	        // The image must hold at least the 0x20-byte header and the full track offset table.
	        if(buf.Length < 0x20 + D88Ntracks * 4)return false;

	        // Byte 27 selects the geometry; only 0x10 and 0x20 are accepted.
	        switch(buf[27]){
	        case 0:
		        return false;
	        case 0x10:
		        Nclusters=Nclusters_2DD;
                Nsectors_of_Cluster=Nsectors_of_Cluster_2DD;
                dir = DIR_2DD;
                fat1 = FAT1_2DD;
                fat2 = FAT2_2DD;
		        break;
	        case 0x20:
		        Nclusters=Nclusters_2HD;
		        Nsectors_of_Cluster=Nsectors_of_Cluster_2HD;
		        dir=DIR_2HD;
		        fat1=FAT1_2HD;
		        fat2=FAT2_2HD;
		        break;
	        default:
		        return false;
	        }


	        // Ntracks becomes the index of the last nonzero offset plus one, even if earlier slots
	        // are zero; offsets present up to slot 79 give 80.
	        for(int i=0;i<D88Ntracks;i++){
                        TrackOffset[i] = BitConverter.ToInt32(buf, 0x20 + i * 4);
		        if(TrackOffset[i]>0){
			        Ntracks=i+1;
		        }
	        }

	
            // cluster str data
            createDicSurfaceTrackSectorToAddress();

	        int adrsFAT1,adrsFAT2;
	        if(!DicSurfaceTrackSectorToAddress.TryGetValue(fat1.SurfaceTrackSectorToKey(), out adrsFAT1))return false;
	        if(!DicSurfaceTrackSectorToAddress.TryGetValue(fat2.SurfaceTrackSectorToKey(), out adrsFAT2))return false;
	        // Skip each sector's 16-byte header to reach its data.
	        adrsFAT1+=0x10;
	        adrsFAT2+=0x10;
	        if(adrsFAT1 + Size_of_Sector > buf.Length || adrsFAT2 + Size_of_Sector > buf.Length)return false;
        	
	        // check FAT
	        for(int i=0;i<0x10;i++){
		        // Only the first 16 bytes of the two FAT copies are compared.
		        if(buf[adrsFAT1+i]!=buf[adrsFAT2+i])return false;
	        }

	        // Must follow the map build, since directory and FAT offsets are looked up in it.
	        readdirectory();

	        return true;
        }
        /// <summary>
        /// Rebuilds d88filetable from the directory sectors, sets AdrsFAT and returns the number of
        /// items listed. Each 16-byte entry holds a 9-byte name, the attribute at offset 9 and the
        /// first cluster at offset 10.
        /// </summary>
        public int readdirectory(){
	
	        d88filetable.Clear();

	        int adrsdirentry;
	        bool flag=false;
        	
	        // file stock 
	        for(int s=1;s<=directorySectorLength;s++){
		        // dir search
		        adrsdirentry=DicSurfaceTrackSectorToAddress[dir.Surface * 256 * 256 + dir.Track * 256 + s];
        		
		        adrsdirentry+=0x10;
        		
		        for(int n=0;n<0x10;n++){
			        // A first byte of 0x00 marks a deleted entry. It is still listed, with the
			        // other 8 name bytes behind a "Z" prefix and "(kill)" after them, and
			        // extractfile can still be called on it.
			        if(buf[adrsdirentry+n*0x10]==0x00){
				        // killed file ?
				        // ファイル終了で残存情報ではなく
                        
				        D88filetable d88filetable_r = new D88filetable();

				        d88filetable_r.filename = "Z"+Encoding.GetEncoding(932).GetString(buf,adrsdirentry+n*0x10+1,8) + "(kill)" ;
				        d88filetable_r.flag = buf[adrsdirentry+n*0x10+ 0x9 ];
				        d88filetable_r.cluster = buf[adrsdirentry+n*0x10+ 0xA ];
        				
				        // Attribute bit 0 means binary; otherwise bit 7 means BASIC; otherwise
				        // text. The extension chosen here is appended by extractfile.
				        if((d88filetable_r.flag & 1)!=0){
					        d88filetable_r.ext=".bin";
					        d88filetable_r.text="機械語";
				        } else if((d88filetable_r.flag & 128 )!=0){
					        d88filetable_r.ext=".bas";
					        d88filetable_r.text="BASIC";
				        } else if((d88filetable_r.flag & 128)==0){
					        d88filetable_r.ext=".txt";
					        d88filetable_r.text="ASCII";
				        } else {
					        d88filetable_r.ext=".zzz";
					        d88filetable_r.text="不明";
				        }


                        d88filetable.Add( d88filetable_r );

			        } else if(buf[adrsdirentry+n*0x10]!=0xFF){

				        D88filetable d88filetable_r = new D88filetable();
        				
				        // A live entry keeps all 9 name bytes, decoded as code page 932.
				        d88filetable_r.filename = Encoding.GetEncoding(932).GetString(buf,adrsdirentry+n*0x10,9);
				        d88filetable_r.flag = buf[adrsdirentry+n*0x10+0x9];
			            d88filetable_r.cluster = buf[adrsdirentry+n*0x10+ 0xA ];

				        // An entry starting with "@exst" ends the listing, as does the 0xFF 0xFF
				        // marker below; an entry whose first byte alone is 0xFF is skipped.
				        if(   string.Compare( d88filetable_r.filename,0,"@exst",0,5 )==0  ){
					        // 拡張領域にはいった
					        flag=true;
					        break;
				        }
			        

				        if((d88filetable_r.flag & 1)!=0){
					        d88filetable_r.ext=".bin";
					        d88filetable_r.text="機械語";
				        } else if((d88filetable_r.flag & 128 )!=0){
					        d88filetable_r.ext=".bas";
					        d88filetable_r.text="BASIC";
				        } else if((d88filetable_r.flag & 128)==0){
					        d88filetable_r.ext=".txt";
					        d88filetable_r.text="ASCII";
				        } else {
					        d88filetable_r.ext=".zzz";
					        d88filetable_r.text="不明";
				        }


                        d88filetable.Add( d88filetable_r );
                    
			        } else if(buf[adrsdirentry+n*0x10]==0xFF && buf[adrsdirentry+n*0x10+1]==0xFF){
				        flag=true;
				        break;
			        }
		        }
        		
		        // The inner break only leaves the current sector; this one stops the sector loop
		        // too.
		        if(flag)break;
	        }

	        // AdrsFAT is set only here, so free-cluster queries, extractfile and addfile need a
	        // directory read first.
	        AdrsFAT=DicSurfaceTrackSectorToAddress[fat1.SurfaceTrackSectorToKey()];
	        AdrsFAT+=0x10;

	        return d88filetable.Count;
        }


        /// <summary>
        /// Converts a cluster number to the first surface, track and sector of its run. For media
        /// 0x10 and 0x20 a cluster is one whole side of a track, so cluster 81 gives track 40,
        /// surface 1, sector 1. For media 0 four clusters share a track, each a run of 8 sectors,
        /// so cluster 5 gives track 1, surface 0, sector 9.
        /// </summary>
        public bool ClusterToTrackSurfaceSecter(ref int cluster, out int track, out int surface, out int secter){

	        switch( buf[27]){
	        case 0:
		        track=cluster/4;
		        surface=(cluster/2)%2;
		        secter=(cluster%2)*Nsectors_of_Cluster_2D + 1;
		        return true;
	        case 0x10:
	        case 0x20:
		        track=cluster/2;
		        surface=cluster%2;
		        secter=1;
		        return true;
	        default:
		        track=0;
		        surface=0;
		        secter=0;
		        return false;
	        }

        }

        
        /// <summary>
        /// Walks the sector headers after the header table, each 0x10 bytes plus the data length
        /// stored at offset 0x0E, and records each header's offset under its key. The walk stops at
        /// the buffer end, at a header whose track byte reaches Ntracks/2, or at a negative length.
        /// A hex dump of every header is written to trackadrs.txt in the working directory.
        /// </summary>
        public void createDicSurfaceTrackSectorToAddress()
        {
            DicSurfaceTrackSectorToAddress.Clear();
            const int top = 0x2B0;
            int adrs;
            int surface=0, sector=0, key=0;

            StringBuilder sb = new StringBuilder();
            adrs = top;

            while (adrs + 0x10 <= buf.Length && buf[adrs] < Ntracks / 2)
            {

                surface = buf[adrs + 0x1];
                sector = buf[adrs + 0x2];
                key = surface * 256 * 256 + buf[adrs] * 256 + sector;

                sb.Append(adrs.ToString("X8"));
                sb.Append(" ");
                for (int i = 0; i < 16; i++)
                {
                    sb.Append( buf[adrs + i].ToString("X2") );
                    sb.Append(" ");
                }
                sb.Append("\n");

                // Dictionary.Add throws on a repeated key, so an image that lists the same sector
                // twice fails to load.
                DicSurfaceTrackSectorToAddress.Add(key, adrs);

                // Read as signed 16-bit, so lengths of 0x8000 and up come out negative and end the
                // walk.
                int sectorLength = BitConverter.ToInt16(buf, adrs + 0x0E);
                if (sectorLength < 0)
                {
                    break;
                }
                adrs = adrs + sectorLength + 0x10;
            }

            File.WriteAllText(@".\trackadrs.txt", sb.ToString());
        }

        /// <summary>
        /// Writes entry n's data to a host file named from the image path without .d88, a hyphen,
        /// the entry name with characters not allowed in file names turned into #, and its
        /// extension. Returns false on a bad index, a path not ending in .d88, a broken chain or an
        /// out-of-range length.
        /// </summary>
        public bool extractfile(int n){

	        if( n <0 ||  d88filetable.Count-1< n)return false;

	        Regex rgex = new Regex(@"\.[dD]88$");

	        if( rgex.IsMatch(d88filename)==false )return false;
	
	        string extractfilename = rgex.Replace(d88filename,"") +"-" + Regex.Replace(d88filetable[n].filename,@"[\\/:*""<>|\x00-\x1F]","#") + d88filetable[n].ext;

	        byte[] tempbuf=new byte[0x10000];
	        int p=0;
	        int s, adrs;
	        int trkdir=0,surfacedir=0,secterdir=0;
	        int l = 0;

	        int cluster = d88filetable[n].cluster;

	        // In the FAT, a byte below 0xC0 names the next cluster, and 0xC0 + n marks the last
	        // cluster with n sectors used.
	        int nextcluster=buf[AdrsFAT + cluster] & 0xFF ;

	        if (nextcluster > 0xF8) // かいしゅうされている
	        {
                return false;
	        }


	        int chainLength = 0;

	        while(nextcluster<0xC0)
	        {
		        // A chain longer than the cluster count must loop, so it is refused.
		        if(++chainLength > Nclusters)return false;

		        ClusterToTrackSurfaceSecter(ref cluster, out trkdir, out surfacedir, out secterdir);

		        // A whole cluster copies every sector of its run, with sector numbers consecutive
		        // from the first one.
		        for(s= 0;s<Nsectors_of_Cluster;s++){
			        if(!DicSurfaceTrackSectorToAddress.TryGetValue(
				        surfacedir*256*256+trkdir*256+secterdir + s, out adrs))return false;
        					
			        l = BitConverter.ToInt16(buf,adrs+0xE);
			        // Each sector's length comes from its header, and the 64 KiB buffer caps the
			        // total file.
			        if(l<0 || adrs+0x10+l>buf.Length || p+l>tempbuf.Length)return false;

			        Buffer.BlockCopy( buf,adrs+0x10,tempbuf,p,l);
			        p+=l;
		        }

		        cluster=nextcluster;
		        nextcluster=buf[AdrsFAT + cluster] & 0xFF ;

	        }


	        // The last cluster copies only its used sectors, so FAT byte 0xC3 copies 3 sectors;
	        // values of 0xF8 and above copy nothing more.
	        if(nextcluster<0xF8){
		        int sectorCount = nextcluster - 0xC0 ;

		        ClusterToTrackSurfaceSecter(ref cluster, out trkdir, out surfacedir, out secterdir);


		        for(s= 0;s<sectorCount;s++){
			        if(!DicSurfaceTrackSectorToAddress.TryGetValue(
				        surfacedir*256*256+trkdir*256+secterdir + s, out adrs))return false;

			        l = BitConverter.ToInt16(buf,adrs+0xE);
			        if(l<0 || adrs+0x10+l>buf.Length || p+l>tempbuf.Length)return false;

			        Buffer.BlockCopy( buf,adrs+0x10,tempbuf,p,l);
			        p+=l;
		        }
        		
	        }

	        if(extractfilename.Contains("?") == true){
		        extractfilename=extractfilename.Replace("?","#");
	        }

            l = p;

	        // For binary files the length comes from the first four bytes, start and end addresses
	        // little-endian, as end - start + 4; start 0xC000 and end 0xC0FF give 259 bytes.
	        if((d88filetable[n].flag & 1)!=0){

		        l=( (tempbuf[0x3]<<8) +tempbuf[0x2] )
			        - ( (tempbuf[0x1]<<8) + (tempbuf[0x0]) ) + 4;


	        } else if((d88filetable[n].flag & 128)==0){
		        // For text files the scan starts 0x100 before the end, skips to the first zero
		        // byte, then to the first run of three zero bytes, and keeps through that run.
		        // BASIC files keep every copied byte.
		        l = p - 0x100 ;
		        if(l<0)l=0;
		        while(l<tempbuf.Length-2 && tempbuf[l] !=0 )l++;
		        while( l<tempbuf.Length-2 && ((tempbuf[l]!=0) || (tempbuf[l+1]!=0) || (tempbuf[l+2]!=0)) )l++;
		        l+=3;

	        }

            if(l<0 || l>tempbuf.Length)return false;

            // FileMode.Create replaces any existing file of the same name.
            FileStream fs = new FileStream(extractfilename, FileMode.Create, FileAccess.Write);
            
            fs.Write(tempbuf, 0, l);
            fs.Close();

	        return true;
        }


        /// <summary>
        /// Tries every entry, going on after a failure; returns true only if all succeed.
        /// </summary>
        public bool extractfileall(){
	        bool result=true;
	        for(int i=0;i<d88filetable.Count;i++){
	
		        if(!this.extractfile(i))result=false;
	        }
	        return result;
        }
        
        /// <summary>
        /// Counts FAT bytes equal to 0xFF, the free marker, among the first Nclusters.
        /// </summary>
        public int getcountfreecluster(){
	
	        int n=0;
	
	        for(int c=0;c<Nclusters;c++ ){
	
		        if( buf[AdrsFAT+c]==0xFF)
			        n++;
	        }

	        return n;
        }

        /// <summary>
        /// Returns the lowest free cluster or -1. _addfilename and addfile get the same cluster
        /// because nothing is marked between their calls.
        /// </summary>
        public int getfreecluster(){
	        for(int c=0;c<Nclusters;c++ ){
		        if(buf[AdrsFAT+c]==0xFF){
			        return c;
		        }
	        }

	        return -1;
        }

        	
        /// <summary>
        /// Copies a host file into the image and changes only buf. The path must hold exactly 9
        /// non-backslash characters between a backslash or hyphen and a dot, and the extension must
        /// contain bin, bas or txt, which sets the attribute. Data fills the lowest free cluster,
        /// links on to further free clusters, and FAT1 is copied over FAT2 at the end.
        /// </summary>
        public bool addfile(string insfile){
            if (File.Exists(insfile) == false)
            {
                return false;
            }

            byte[] insbuf = File.ReadAllBytes(insfile);

	        int filesize = insbuf.Length;

	        // ファイルサイズから必要になるクラスタ数など
	        int Nofcluster   = filesize / (Size_of_Sector * Nsectors_of_Cluster);
	        int Nofsectors   = (filesize % (Size_of_Sector * Nsectors_of_Cluster)) / Size_of_Sector;
	        int remainofsize = filesize % Size_of_Sector;

	        int N_of_sector=Nofsectors;
	        int N_of_cluster=Nofcluster;

	        if(remainofsize>0){
		        N_of_sector++;	// あたまわるいかな
	        }
	        if(N_of_sector>0){
		
		        N_of_cluster++;
	        }
	        // A size that fills its last cluster exactly has the last cluster redone as all but
	        // one sector plus a full-sector remainder. With 16-sector clusters, 8192 bytes end
	        // with FAT byte 0xD0.
	        if( Nofcluster == N_of_cluster ){
		        Nofcluster--;
		        N_of_sector=Nsectors_of_Cluster;
		        Nofsectors=Nsectors_of_Cluster-1;
		        remainofsize=Size_of_Sector;
	        }

	        // 空き容量チェック
	        if(this.getcountfreecluster()<N_of_cluster ){
		        return false;
	        }


	        // Takes the 9 characters before the dot that follow a backslash or hyphen, so a path
	        // ending in \disk-ABCDEFGHI.bas yields ABCDEFGHI.
	        Regex regexName = new Regex("(?<=(\\\\|-))[^\\\\]{9}(?=\\.)");
	        Regex regexExt = new	Regex(@"(?<=\.)[^.]*?$");


	        if(regexName.IsMatch(insfile)==false){
		        return false;
	        }
	        if(regexExt.IsMatch(insfile)==false){
		        return false;
	        }
        	
            
	        int flag=0;
	        string name=regexName.Matches(insfile)[0].Value;
	
	        string ext=regexExt.Matches(insfile)[0].Value;
	        // The extension tests are substring matches, checked in the order bin, bas, txt.
	        if(ext.Contains("bin"))flag=0x01;
	        else if(ext.Contains("bas"))flag=0x80;
	        else if(ext.Contains("txt"))flag=0x00;
	        else return false;
        	
	        int i=0;
	        // Control characters and characters with codes 0x80 to 0x9F are refused in the name.
	        for(i=0;i<name.Count();i++){
		        if(name[i]<0x20)return false;
		        if(0x80<=name[i] && name[i]<=0x9F)return false;
	        }
        	
	        int j=0,l,s,adrs;
	        int p=0;
	        int trkdir,surfacedir,secterdir;
	        int nextcluster;
        	
	        // Writes the directory entry first and returns the lowest free cluster, where the data
	        // loop below starts.
	        int clusterdir = _addfilename(name,flag);	// fileName+.ext ->  StocAdrs
	        if(clusterdir<0)return false;

	        ClusterToTrackSurfaceSecter(ref clusterdir, out trkdir, out surfacedir, out secterdir );
        	

	        for(i=0;i<Nofcluster;i++){

		        for(s= 0;s<Nsectors_of_Cluster;s++){
			        adrs=DicSurfaceTrackSectorToAddress[surfacedir*256*256+trkdir*256+secterdir + s ];
        					
			        l = BitConverter.ToInt16(buf,adrs+0xE);

			        Buffer.BlockCopy( insbuf,p,buf,adrs+0x10,l);
			        p+=l;
		        }

		        // Marking the cluster 0xFE before the search keeps getfreecluster from returning
		        // the cluster being linked.
		        buf[AdrsFAT+clusterdir]=0xFE;	// temp
		
		        nextcluster=getfreecluster();
		
		        buf[AdrsFAT+clusterdir]=(byte)(nextcluster&0xFF);

		        clusterdir=nextcluster;
		        ClusterToTrackSurfaceSecter(ref clusterdir, out trkdir, out surfacedir, out secterdir );
        
	        }


	        if(N_of_sector>0){
		        for(s= 0;s<Nofsectors;s++){
			        // FAT取得セクタへ
			        adrs=DicSurfaceTrackSectorToAddress[surfacedir*256*256 + trkdir*256 + secterdir +s ];

			        l = BitConverter.ToInt16(buf,adrs+0xE);

			        Buffer.BlockCopy( insbuf, p, buf, adrs+0x10, l );
			        p+=l;
		        }


		        if(remainofsize>0){

			        // Sector index s carries over from the loop, so the remainder goes to the
			        // sector right after the whole ones, and the rest of that sector is zeroed.
			        adrs=DicSurfaceTrackSectorToAddress[surfacedir*256*256+trkdir*256+secterdir  + s ];

			        Buffer.BlockCopy( insbuf, p, buf, adrs+0x10 , remainofsize );
			        p+=remainofsize;

			        for(j=0;j<Size_of_Sector - remainofsize ;j++){
				        buf[adrs+0x10+ remainofsize + j ]=0;
			        }

		        }
	        }

        	
	        // The last cluster gets 0xC0 plus its used sector count, so the 5000-byte case ends
	        // with 0xC4.
	        buf[AdrsFAT+clusterdir]=(byte)(0xC0+N_of_sector);
        	
	        // copy FAT1 >>> FAT2
	        int srcFATAdrs,dstFATAdrs;

	        srcFATAdrs=DicSurfaceTrackSectorToAddress[fat1.SurfaceTrackSectorToKey()];
	        dstFATAdrs=DicSurfaceTrackSectorToAddress[fat2.SurfaceTrackSectorToKey()];

            // Only FAT1 is edited above, so one sector is copied over FAT2 to keep the copies
            // equal, as D88Load checks.
            Buffer.BlockCopy(buf, srcFATAdrs + 0x10, buf , dstFATAdrs + 0x10, Size_of_Sector);


	        return true;
        }

        /// <summary>
        /// Fills a directory slot with the name padded to 9 characters with spaces and encoded as
        /// code page 932, the attribute, and the lowest free cluster. Returns that cluster, or -1
        /// when no cluster or slot is found. A slot whose first byte is 0x00 or 0xFF is reused in
        /// place.
        /// </summary>
        int _addfilename(string insfilename,int attr){
            bool isFlagended=false;

	        string tempfilename = insfilename;
	        while(tempfilename.Length<9){ tempfilename+=" "; }
	        byte[] filenamebyte = Encoding.GetEncoding(932).GetBytes( tempfilename );

	        int clusternum = getfreecluster();

	        if( clusternum <0){
		        return -1;
	        }
	
	        int adrs;

	        for(int s=1;s<=directorySectorLength;s++){

		        adrs=DicSurfaceTrackSectorToAddress[dir.Surface * 256 * 256+dir.Track * 256 + s];

		        adrs+=0x10;
        		
		        for(int i=0;i<0x10;i++){
			        if(buf[adrs+i*0x10]==0x00 || buf[adrs+i*0x10]==0xFF){
                        Buffer.BlockCopy(filenamebyte, 0, buf, adrs + i *0x10, 9);
				        buf[adrs + i * 0x10 + 9] = (byte)attr;
				        buf[adrs + i * 0x10 + 10] = (byte)clusternum;
				        return clusternum;

			        } else if(buf[adrs+i*0x10]==0x40){
        				
				        // A slot starting with 0x40 is moved one slot later and the new entry
				        // takes its place. From the last slot of a sector the entry moves 0x20
				        // ahead, which passes over the next sector's 16-byte header when sectors
				        // lie back to back in the image.
				        if(i==0x0F){
                            Buffer.BlockCopy(buf, adrs + i * 0x10, buf, adrs + i * 0x10 + 0x20, 0x10);
				        } else {
					        Buffer.BlockCopy(buf, adrs + i * 0x10, buf, adrs + i * 0x10 + 0x10, 0x10);
				        }

                        Buffer.BlockCopy(filenamebyte, 0, buf, adrs + i * 0x10, 9);
				        buf[adrs+i*0x10+0x9] = (byte)attr; 
				        buf[adrs+i*0x10+0xA] = (byte)clusternum;

				        return clusternum;
                        
			        } else if(buf[adrs+i*0x10]==0xFF && buf[adrs+i*0x10+1]==0xFF){
                        isFlagended = true;
				        break;
			        }

		        }
        		
                if (isFlagended)
                {
                    break;
                }

	        }

	        return -1;
        }


        /// <summary>
        /// Saves buf to a sibling file with + before .d88, so game.d88 becomes game+.d88. Any file
        /// of that name is replaced, and the loaded image file is not written.
        /// </summary>
        public void D88write(){

            string tempd88filename;

	        Regex rgex = new Regex(@"\.[dD]{1}88$");
	
	        if( rgex.IsMatch(d88filename) ){
		        tempd88filename = rgex.Replace(d88filename,"")+"+.d88";
	        } else {
		        tempd88filename=d88filename+"+.d88";
	        }
            

            FileStream fs = new FileStream( tempd88filename, FileMode.Create, FileAccess.Write );
            fs.Write(buf, 0, buf.Length);
            fs.Close();
        }
    }


    /// <summary>
    /// A physical sector address used to find fixed directory and FAT sectors.
    /// </summary>
    struct SurfaceTrackSectorSet
    {
        public int Surface;
        public int Track;
        public int Sector;

        public SurfaceTrackSectorSet(int surface, int track, int sector)
        {
            Surface = surface;
            Track = track;
            Sector = sector;
        }

        /// <summary>
        /// Packs the address as the dictionary key; (0, 40, 14) gives 40*256 + 14 = 10254.
        /// </summary>
        public int SurfaceTrackSectorToKey()
        {
            return Surface * 256 * 256 + Track * 256 + Sector;
        }
    }
}
