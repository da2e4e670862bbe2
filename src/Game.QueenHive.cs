using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars {
public partial class Game : MonoBehaviour {

    /// <summary>
    /// Rebuilds the whole hive under a new root at pitOrigin. Every list is cleared first, so a
    /// second build starts empty instead of adding to the last one. A return visit lays out corpses
    /// and returns early.
    /// </summary>
    void QueenBuild(){
        pitFlames.Clear();pitFlameRate.Clear();pitBraziers.Clear();
        pitFolk.Clear();pitFolkPos.Clear();pitAssetFx.Clear();hallCast.Clear();hallModels.Clear();
        queenBrood.Clear();queenStatic.Clear();queenBreath=0f;
        queenFightAsked=false;queenFightOn=queenSawCombat=false;
        hallRoot=new GameObject("Dragon Brood Queen's hive");hallRoot.transform.position=pitOrigin;
        Transform rt=hallRoot.transform;
        Material wall=Scenery.CaveRockMaterial(102,0.8f,0.2f)??HallMat(ProceduralArt.Bricks(new Color(0.45f,0.32f,0.28f),5),Color.white,14f,3f,0.1f);
        Material ceil=Scenery.CaveRockMaterial(102,0.5f,0.1f)??wall;
        Material floor=Scenery.CaveRockMaterial(102,0.55f,0.3f)??HallMat(HallFloorTex(),new Color(0.6f,0.45f,0.4f),8f,15f,0.2f);
        if(wall.mainTexture!=null){wall.mainTextureScale=new Vector2(12f,9f);ceil.mainTextureScale=new Vector2(10f,14f);floor.mainTextureScale=new Vector2(10f,14f);}
        Material bone=NergalMat(new Color(0.78f,0.74f,0.6f),0.2f);
        // The hive: four walls, a floor and a roof so no one inside ever looks
        // out at the Valley around, and every light has to be made in here.
        PitBox(rt,new Vector3(0f,-0.15f,12f),new Vector3(34f,0.3f,56f),floor);
        PitBox(rt,new Vector3(0f,44.15f,12f),new Vector3(34f,0.3f,56f),ceil);
        PitBox(rt,new Vector3(-17.15f,22f,12f),new Vector3(0.3f,44f,56f),wall);
        PitBox(rt,new Vector3(17.15f,22f,12f),new Vector3(0.3f,44f,56f),wall);
        PitBox(rt,new Vector3(0f,22f,40.15f),new Vector3(34f,44f,0.3f),wall);
        PitBox(rt,new Vector3(0f,22f,-16.15f),new Vector3(34f,44f,0.3f),wall);
        // Stone drapes and bone spires furred over the walls and ceiling so
        // the cave is cave all the way round rather than a dozen walls.
        for(int i=0;i<26;i++){
            // The first 13 rows run z −12 to 33.6 in steps of 3.8, and the other 13 run z −10 to
            // 36.8 in steps of 3.9.
            float xx=i<13?-12f+i*3.8f:-10f+(i-13)*3.9f;
            float side=i%2==0?1f:-1f;
            // Sides alternate by parity, and the distance out is 13.5, 14.6 or 15.7.
            Vector3 clingPos=new Vector3(side*(13.5f+i%3*1.1f),0f,xx);
            GameObject n=Scenery.KitPiece(rt,"tite",i*7,new Vector3(clingPos.x,44f, xx+1.4f),9f+i%4*3.2f,true,i*41f,2.6f);
            if(n!=null)queenStatic.Add(n);
            GameObject b=Scenery.KitPiece(rt,"spike",i*5+1,clingPos,1.8f+i%3*1.1f,false,i*53f,2f);
            if(b!=null)queenStatic.Add(b);
        }
        Vector3[] spires={new Vector3(-16.2f,0f,-14.8f),new Vector3(16.2f,0f,-14.8f),new Vector3(-16.2f,0f,38.8f),new Vector3(16.2f,0f,38.8f),new Vector3(-16.4f,0f,8f),new Vector3(16.4f,0f,8f),new Vector3(-16.4f,0f,24f),new Vector3(16.4f,0f,24f),new Vector3(-9f,0f,39.2f),new Vector3(9f,0f,39.2f),new Vector3(0f,0f,39.3f),new Vector3(-16.3f,0f,-3f),new Vector3(16.3f,0f,-3f)};
        for(int i=0;i<spires.Length;i++){
            GameObject pillar=Scenery.KitPiece(rt,i%2==0?"pillar":"spike",i*3+1,spires[i],40f,false,i*59f,3.4f);
            if(pillar!=null)queenStatic.Add(pillar);
            // The companion spike is nudged 1.1 in toward the room's centre line. Back-wall spires
            // (z over 30) step 1.1 forward and the rest step 0.6 back.
            GameObject bone2=Scenery.KitPiece(rt,"spike",i*7+2,spires[i]+new Vector3(spires[i].x<0f?1.1f:-1.1f,0f,spires[i].z>30f?-1.1f:0.6f),14f+i%3*5f,false,i*83f,2.4f);
            if(bone2!=null)queenStatic.Add(bone2);
        }
        // Dark strands netted over the far wall and both side walls, each
        // one a chain of bent segments, a few of them glowing.
        Material strand=NergalMat(new Color(0.03f,0.02f,0.015f),0.05f);
        Material strandEm=NergalMat(new Color(0.25f,0.06f,0.02f),0.05f);
        strandEm.EnableKeyword("_EMISSION");strandEm.SetColor("_EmissionColor",new Color(0.55f,0.16f,0.04f));
        // Fixed seed, so the strands fall the same way on every build. Changing the number or
        // order of the draws moves every strand after that point.
        var sr=new System.Random(4021);
        // wall2 0 is the left wall, 1 the right and 2 the back wall. Strands sit at ±16.96 or
        // 39.96, just inside the inner faces at ±17 and 40.
        for(int wall2=0;wall2<3;wall2++)for(int i=0;i<9;i++){
            float s0=wall2==2?-15f+i*3.6f+(float)sr.NextDouble()*1.5f:-12f+i*5.4f+(float)sr.NextDouble()*2f;
            float e0=6f+(float)sr.NextDouble()*36f;
            // Strands 2 and 7 on each wall glow.
            Material m=i%5==2?strandEm:strand;
            int segs=5+sr.Next(4);
            for(int s=0;s<segs;s++){
                // Each segment leans at most 40 degrees either way from straight down.
                float bend=((float)sr.NextDouble()-0.5f)*80f*Mathf.Deg2Rad;
                float len=1.6f+(float)sr.NextDouble()*2.6f;
                // dv is never positive, so a chain only ever runs downward.
                float dh=Mathf.Sin(bend)*len,dv=-Mathf.Cos(bend)*len;
                // The strand tapers by 0.03 per segment, from 0.3 down to no less than 0.07.
                float thick=Mathf.Max(0.07f,0.3f-s*0.03f);
                // The box is centred on the segment's midpoint, so its length spans the whole
                // step.
                float sh=s0+dh*0.5f,sv=e0+dv*0.5f;
                // The chain stops once a midpoint would fall within 0.4 of the floor.
                if(sv<0.4f)break;
                // These angles turn the box's long axis onto the segment direction, on the back
                // wall about z and on the side walls about x.
                if(wall2==2)PitBox(rt,new Vector3(sh,sv,39.96f),new Vector3(thick,len,0.05f),m).transform.localRotation=Quaternion.Euler(0f,0f,Mathf.Atan2(-dh,dv)*Mathf.Rad2Deg);
                else{float wx=wall2==0?-16.96f:16.96f;PitBox(rt,new Vector3(wx,sv,sh),new Vector3(0.05f,len,thick),m).transform.localRotation=Quaternion.Euler(Mathf.Atan2(dh,dv)*Mathf.Rad2Deg,0f,0f);}
                // The next segment starts where this one ends, so the chain stays joined.
                s0+=dh;e0+=dv;
            }
        }
        // Eggs heaped in a mound under her perch, three kinds of shell,
        // and one in seventeen carries a naked crest on top.
        Material[] eggs={HallMat(EggTex(new Color(0.86f,0.8f,0.62f),new Color(0.35f,0.3f,0.12f),3),Color.white,1f,1f,0.45f),
            HallMat(EggTex(new Color(0.72f,0.82f,0.62f),new Color(0.2f,0.3f,0.1f),7),Color.white,1f,1f,0.45f),
            HallMat(EggTex(new Color(0.88f,0.72f,0.6f),new Color(0.4f,0.2f,0.1f),11),Color.white,1f,1f,0.45f)};
        Material naked=NergalMat(new Color(0.5f,0.12f,0.1f),0.5f);
        // One seeded generator feeds the eggs, large shells, mound skulls and path skulls in turn.
        // Adding a draw in any loop shifts every placement after it.
        var er=new System.Random(102);
        Vector3 mound=new Vector3(0f,0f,26f);
        for(int i=0;i<360;i++){
            float ang=(float)er.NextDouble()*Mathf.PI*2f;
            // The 0.6 power pushes eggs out toward the rim at 11.5. The ring is stretched to 14.4
            // across x and squeezed to 9.2 along z.
            float rad=Mathf.Pow((float)er.NextDouble(),0.6f)*11.5f;
            // The pile is 5 high at the centre and reaches zero near rad 11.4. For example, rad 5
            // gives 5 − 2.2 = 2.8 before the random factor of 0.6..1.05.
            float cone=Mathf.Max(0f,5f-rad*0.44f)*(0.6f+(float)er.NextDouble()*0.45f);
            Vector3 c=mound+new Vector3(Mathf.Cos(ang)*rad*1.25f,0.4f+cone,Mathf.Sin(ang)*rad*0.8f);
            // Back of the doorway only: the door stays empty.
            if(c.z<20.6f && Mathf.Abs(c.x)<3.2f)continue;
            float scale=0.8f+(float)er.NextDouble()*0.9f;
            GameObject ball=GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The eggs are scenery only, so they must not block movement.
            UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(rt,false);
            ball.transform.localPosition=c;
            ball.transform.localScale=new Vector3(0.85f,1.15f,0.85f)*scale;
            ball.transform.localRotation=Quaternion.Euler((float)er.NextDouble()*26f-13f,(float)er.NextDouble()*360f,(float)er.NextDouble()*26f-13f);
            ball.GetComponent<Renderer>().sharedMaterial=eggs[i%eggs.Length];
            queenStatic.Add(ball);
            // Crests fall on i = 3, 20, 37 and so on. A skipped egg takes its crest with it.
            if(i%17==3){
                GameObject rim2=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(rim2.GetComponent<Collider>());
                rim2.transform.SetParent(rt,false);
                rim2.transform.localPosition=c+Vector3.up*0.42f*scale;
                rim2.transform.localScale=new Vector3(0.55f,0.3f,0.55f)*scale;
                rim2.GetComponent<Renderer>().sharedMaterial=naked;
                queenStatic.Add(rim2);
            }
        }
        // Larger shells close in round the heart of the mound.
        for(int i=0;i<150;i++){
            float ang0=(float)er.NextDouble()*Mathf.PI*2f;
            float rad0=Mathf.Pow((float)er.NextDouble(),0.8f)*6.2f;
            // At the centre a shell can reach 4.9 high. At rad 6.2 the cap is 4.6 − 3.1 = 1.5.
            float h0=0.3f+(float)er.NextDouble()*Mathf.Max(0.3f,4.6f-rad0*0.5f);
            Vector3 c0=mound+new Vector3(Mathf.Cos(ang0)*rad0*1.1f,h0,Mathf.Sin(ang0)*rad0*0.75f);
            // Back of the doorway only: the door stays empty.
            if(c0.z<20.6f && Mathf.Abs(c0.x)<3.2f)continue;
            // A fair share of the shells are skulls rather than eggs,
            // and some of the skulls carry the naked-bone crest.
            if(i%3==0){
                GameObject sk=NergalSkull(rt,c0,0.9f+(float)er.NextDouble()*0.7f,
                    Quaternion.Euler((float)er.NextDouble()*360f,(float)er.NextDouble()*360f,0f),i*5+2,i%15==0);
                // On success the skull takes this slot. If the skull comes back null, an egg is
                // placed here instead.
                if(sk!=null){queenStatic.Add(sk);continue;}
            }
            GameObject ball=GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(rt,false);
            ball.transform.localPosition=c0;
            float r=1.1f+(float)er.NextDouble()*0.9f;
            ball.transform.localScale=new Vector3(0.85f,1.15f,0.85f)*r;
            ball.transform.localRotation=Quaternion.Euler((float)er.NextDouble()*360f,(float)er.NextDouble()*360f,0f);
            ball.GetComponent<Renderer>().sharedMaterial=eggs[i%eggs.Length];
            queenStatic.Add(ball);
        }
        // Skulls piled on the near slope of the mound, tipped back and
        // turned towards the doorway so their faces catch the camera.
        for(int i=0;i<44;i++){
            // The heading is centred on 1.5π, where sin is −1, so these skulls land on the −z side
            // facing the doorway.
            float ang=Mathf.Lerp(-1.25f,1.25f,(float)er.NextDouble())+(Mathf.PI*1.5f);
            float rad=3f+(float)er.NextDouble()*6f;
            float cone=Mathf.Max(0f,5f-rad*0.44f)+0.5f;
            Vector3 c=mound+new Vector3(Mathf.Cos(ang)*rad*1.25f,cone+0.25f,Mathf.Sin(ang)*rad*0.8f);
            // Pitch runs −70..−30 and yaw 150..210, so each face tips back and looks along −z.
            GameObject sk=NergalSkull(rt,c,1f+(float)er.NextDouble()*0.8f,Quaternion.Euler(-70f+(float)er.NextDouble()*40f,180f+(float)er.NextDouble()*60f-30f,0f),i*13+7,i%8==0);
            if(sk!=null)queenStatic.Add(sk);
        }
        // Skulls scattered over the mound itself, on the same ring as the eggs.
        for(int i=0;i<26;i++){
            float ang=(float)er.NextDouble()*Mathf.PI*2f;
            float rad=Mathf.Pow((float)er.NextDouble(),0.7f)*9f;
            float cone=Mathf.Max(0f,5f-rad*0.44f)*(0.6f+(float)er.NextDouble()*0.4f);
            Vector3 c=mound+new Vector3(Mathf.Cos(ang)*rad*1.25f,0.5f+cone,Mathf.Sin(ang)*rad*0.8f);
            if(c.z<20.6f && Mathf.Abs(c.x)<3.2f)continue;
            GameObject sk=NergalSkull(rt,c,0.7f+(float)er.NextDouble()*0.6f,Quaternion.Euler((float)er.NextDouble()*360f,(float)er.NextDouble()*360f,0f),i*11+5,i%9==0);
            if(sk!=null)queenStatic.Add(sk);
        }
        // Small skulls strewn along both sides of the path in from the doorway.
        for(int i=0;i<64;i++){
            float side=i%2==0?-1f:1f;
            // Skulls stay 3.6 to 9.1 out from the centre line, leaving a path 7.2 wide clear.
            float xx=side*(3.6f+(float)er.NextDouble()*5.5f);
            float zz=2f+(float)er.NextDouble()*18f;
            GameObject sk=NergalSkull(rt,new Vector3(xx,0.12f+(float)er.NextDouble()*0.25f,zz),
                0.4f+(float)er.NextDouble()*0.4f,Quaternion.Euler(0f,(float)er.NextDouble()*360f,0f)
                *Quaternion.Euler(-80f+(float)er.NextDouble()*50f,0f,0f),i*3+1,i%19==0);
            if(sk!=null)queenStatic.Add(sk);
            else{
                // Plain fallback shell if the skull model did not pack.
                GameObject ball=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
                ball.transform.SetParent(rt,false);
                ball.transform.localPosition=new Vector3(xx,0.2f,zz);
                ball.transform.localScale=new Vector3(0.4f,0.4f,0.45f);
                ball.GetComponent<Renderer>().sharedMaterial=bone;
                queenStatic.Add(ball);
            }
        }
        // Braziers down both sides: a glow pool on the floor, a point light
        // and a flame each.
        foreach(float side in new float[]{-1f,1f}) foreach(float zz in new float[]{-8f,4f,16f,30f}){
            Material gm=PitSprite(PitGlowTex(),new Color(1f,0.38f,0.1f,0.55f),2600);
            HallQuad(rt,new Vector3(side*12.5f,0.05f,zz),Vector3.right*90f,new Vector2(5f,5f),gm);
            Light gl=new GameObject("Glow light").AddComponent<Light>();
            gl.transform.SetParent(rt,false);gl.transform.localPosition=new Vector3(side*12f,2.2f,zz);
            gl.type=LightType.Point;gl.range=24f;gl.intensity=2.6f;
            gl.color=new Color(1f,0.45f,0.18f);
            pitBraziers.Add(gl);HallFlame(rt,new Vector3(side*12.2f,0.2f,zz),2.2f);
        }
        Light heap=new GameObject("Heap light").AddComponent<Light>();
        heap.transform.SetParent(rt,false);heap.transform.localPosition=new Vector3(0f,17f,22f);
        heap.type=LightType.Point;heap.range=60f;heap.intensity=3.4f;
        heap.color=new Color(1f,0.55f,0.3f);
        // A warm fill from above so every corner of the hive carries some light.
        Light roof=new GameObject("Roof fill").AddComponent<Light>();
        roof.transform.SetParent(rt,false);roof.transform.localPosition=new Vector3(0f,30f,14f);
        roof.type=LightType.Point;roof.range=70f;roof.intensity=1.6f;
        roof.color=new Color(1f,0.6f,0.4f);
        // Flat warm ambient and a thick red fog for the hive.
        RenderSettings.ambientMode=AmbientMode.Flat;
        RenderSettings.ambientLight=new Color(0.55f,0.4f,0.36f);
        RenderSettings.fog=true;RenderSettings.fogMode=FogMode.Exponential;
        RenderSettings.fogDensity=0.008f;RenderSettings.fogColor=new Color(0.16f,0.07f,0.05f);
        cam.backgroundColor=new Color(0.1f,0.04f,0.03f);
        // A returning player finds the queen and her dragons already dead.
        if(queenRevisit){
            // The seven dragons that fell here, laid down dead where they stood.
            string[] dead={"Dragon_Usurper_Green","Dragon_Usurper_Red","Dragon_Nightmare_Blue","Dragon_SoulEater_Green","Dragon_Usurper_Purple","Dragon_Nightmare_Green","Dragon_SoulEater_Red"};
            Vector3[] spots={new Vector3(-4.5f,0f,9f),new Vector3(5.2f,0f,12f),new Vector3(-1.5f,0f,5f),new Vector3(2.6f,0f,7f),new Vector3(-6.5f,0f,14f),new Vector3(1.2f,0f,16f),new Vector3(7f,0f,6f)};
            for(int i=0;i<dead.Length;i++){
                // The first two corpses are scaled 4.2 and the rest 2.4. Yaw steps 47 degrees per
                // corpse.
                GameObject d=HallActor(rt,"Dead"+i,dead[i],spots[i],160f+i*47f,i<2?4.2f:2.4f);
                if(d==null)continue;
                FoeModel dm;if(hallModels.TryGetValue("Dead"+i,out dm) && dm!=null)dm.Die();
                // Only a model with no death clip of its own is laid on its
                // side by hand.
                if(dm==null || !dm.HasDeathClip){
                    // The same yaw with a 90-degree pitch puts the body on its side, lifted 0.22
                    // clear of the floor.
                    d.transform.localRotation=Quaternion.Euler(90f,160f+i*47f,0f);
                    d.transform.localPosition+=new Vector3(0f,0.22f,0f);
                }
            }
            GameObject qd=HallActor(rt,"QueenDead","DragonQueen_1",new Vector3(0f,2f,27.5f),180f,17f);
            if(qd!=null){
                // Put the body on the floor before it dies, measured by its
                // lowest vertex.
                float low=FoeActor.LowestVertexY(qd,qd.transform.position.y,false);
                qd.transform.position+=Vector3.up*(rt.position.y+2.2f-low);
                FoeModel qdm;if(hallModels.TryGetValue("QueenDead",out qdm) && qdm!=null)qdm.Die();
            }
            GameObject gone=new GameObject("Queen gone");gone.transform.SetParent(rt,false);
            var campStatic=new List<GameObject>();
            foreach(GameObject gp in queenStatic)if(gp!=null && gp.GetComponent<MeshFilter>()!=null)campStatic.Add(gp);
            // Combine needs at least two meshes. It runs only after everything is placed, because
            // batched objects no longer follow later moves.
            if(campStatic.Count>1)StaticBatchingUtility.Combine(campStatic.ToArray(),rt.gameObject);
            // QueenRestore puts this count back, and −1 marks nothing to restore.
            queenPixelLights=QualitySettings.pixelLightCount;
            QualitySettings.pixelLightCount=4;
            queenHidden.Clear();
            // Only renderers that were lit and active, outside both the hive and the camera, are
            // switched off and recorded. QueenRestore then turns back on just these.
            foreach(Renderer hr in FindObjectsOfType<Renderer>()){
                if(hr==null||!hr.enabled||!hr.gameObject.activeInHierarchy)continue;
                if(hr.transform.IsChildOf(rt))continue;
                if(cam!=null && hr.transform.IsChildOf(cam.transform))continue;
                hr.enabled=false;queenHidden.Add(hr);
            }
            return;
        }
        // The queen herself.
        GameObject queen=HallActor(rt,"Queen","DragonQueen_1",new Vector3(0f,8.2f,27.5f),180f,17f);
        // Stand her on the floor rather than leaving her at the spawn height.
        if(queen!=null){queenBody=queen;hallModels.TryGetValue("Queen",out queenFm);
            float low=FoeActor.LowestVertexY(queen,queen.transform.position.y,false);
            queen.transform.position+=Vector3.up*(rt.position.y+2.7f-low);
            // Measured once after she is settled so the embers sit at her
            // actual mouth.
            Bounds bb=default(Bounds);bool any=false;
            // The first renderer seeds the box, because a default Bounds would drag the origin
            // into the union.
            foreach(Renderer r in queen.GetComponentsInChildren<Renderer>()){if(!any){bb=r.bounds;any=true;}else{bb.Encapsulate(r.bounds);}}
            // The mouth is taken at 70% of her height, on the −z face she turns toward. If she has
            // no renderers, a fixed offset is used.
            Vector3 mouthWorld=any?new Vector3(bb.center.x,bb.min.y+bb.size.y*0.7f,bb.center.z-bb.extents.z*0.75f):queen.transform.position+new Vector3(0f,7f,-4f);
            // The point is stored in hive-local space.
            queenMouth=rt.InverseTransformPoint(mouthWorld);
            // A warm glow on her so she is easy to see.
            Light qg=new GameObject("Queen glow").AddComponent<Light>();
            // The light is parented to her, so it moves with her.
            qg.transform.SetParent(queen.transform,false);qg.transform.localPosition=new Vector3(0f,6f,-3f);
            qg.type=LightType.Point;qg.range=14f;qg.intensity=1.2f;qg.color=new Color(1f,0.6f,0.35f);
        }
        // Her brood: six young dragons on a shallow arc in front of her perch,
        // their far LODs switched off.
        string[] kind={"Dragon_Nightmare_Blue","Dragon_SoulEater_Green","Dragon_Usurper_Red"};
        for(int i=0;i<6;i++){
            float side=i%2==0?-1f:1f;
            // The six hatchlings sit at (−4.8, 19.5), (4.8, 21.1), (−6.2, 22.7), (6.2, 19.5),
            // (−7.6, 21.1) and (7.6, 22.7).
            Vector3 kp=new Vector3(side*(4.8f+(i/2)*1.4f),0f,19.5f+(i%3)*1.6f);
            GameObject kid=HallActor(rt,"Hatchling"+i,kind[i%3],kp,180f+side*25f,1.4f);
            if(kid==null)continue;
            // Inactive children are included, and names are compared in lower case.
            foreach(Renderer r in kid.GetComponentsInChildren<Renderer>(true)){string lv=r.name.ToLowerInvariant();if(lv.EndsWith("lod1")||lv.EndsWith("lod2"))r.enabled=false;}
            FoeModel km;hallModels.TryGetValue("Hatchling"+i,out km);
            // These draws are unseeded, so the wander differs on each build while the scenery does
            // not.
            queenBrood.Add(new QueenHatch{t=kid.transform,fm=km,centre=kp,phase=UnityEngine.Random.value*6.28f,rad=0.5f+UnityEngine.Random.value*0.7f,speed=0.5f+UnityEngine.Random.value*0.5f});
        }
        // Batches by material, so it does not change how the hive renders.
        var statics=new List<GameObject>();
        foreach(GameObject gp in queenStatic)if(gp!=null && gp.GetComponent<MeshFilter>()!=null)statics.Add(gp);
        if(statics.Count>1)StaticBatchingUtility.Combine(statics.ToArray(),rt.gameObject);
        // Enough pixel lights for the hive's own braziers.
        queenPixelLights=QualitySettings.pixelLightCount;
        // Eight matches the eight brazier lights.
        QualitySettings.pixelLightCount=8;
        // Switch the Valley off rather than leaving it lit behind her.
        queenHidden.Clear();
        foreach(Renderer r in FindObjectsOfType<Renderer>()){
            if(r==null||!r.enabled||!r.gameObject.activeInHierarchy)continue;
            if(r.transform.IsChildOf(rt))continue;
            if(cam!=null && r.transform.IsChildOf(cam.transform))continue;
            r.enabled=false;queenHidden.Add(r);
        }
        // Once, to the log: the queen's true bounds after scaling. This
        // prints nothing per frame.
        if(queenBody!=null){bool any2;Bounds tb=NergalTrueBounds(queenBody,out any2);
            Debug.Log("[Queen] true bounds "+any2+" min "+tb.min.ToString("0.0")+" max "+tb.max.ToString("0.0")+" root "+rt.position.ToString("0.0"));}
        hallSpeakers.Clear();
    }
    /// <summary>
    /// Hands the Valley back. Pixel lights are restored only once, guarded by the −1 mark, and
    /// destroyed renderers are passed over.
    /// </summary>
    public void QueenRestore(){
        queenRevisit=false;
        if(queenPixelLights>=0){QualitySettings.pixelLightCount=queenPixelLights;queenPixelLights=-1;}
        foreach(Renderer r in queenHidden){if(r!=null)r.enabled=true;}
        queenHidden.Clear();
    }
}
}
